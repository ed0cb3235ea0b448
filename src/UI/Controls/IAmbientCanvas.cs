namespace AldaLor.UI.Controls;

/// <summary>
/// A surface the theme's ambient drawing may show through. Only the areas it lists are solid;
/// everywhere else the background reads through.
/// </summary>
internal interface IAmbientCanvas
{
    IEnumerable<Rectangle> SolidAreas();
}
