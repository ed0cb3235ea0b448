namespace AldaLor.UI.Controls;

/// <summary>Where a card meets its neighbours in a stacked list: alone, or the first, a middle or the last row.</summary>
internal enum RowJoin { All, First, Middle, Last }
