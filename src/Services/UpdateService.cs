using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AldaLor.Core;
using Timer = System.Threading.Timer;

namespace AldaLor.Services;

/// <summary>One newer build published for this one to replace itself with.</summary>
/// <param name="Version">The version it calls itself, to show before the jump.</param>
/// <param name="Size">How many bytes to expect, so a machine can refuse something else.</param>
/// <param name="Sha256">Its digest, from the signed update notice.</param>
internal sealed record UpdateInfo(Version Version, long Size, string Sha256);

/// <summary>
/// Finding a newer build and putting its executable in this one's place.
///
/// <para>An update notice carries the version, size and digest of the build under the creator's
/// signature, which is checked against the creator's key; the downloaded file is then checked
/// against the size and digest the notice carries. A notice without a valid signature offers no update.</para>
/// </summary>
internal static class UpdateService
{
    /// <summary>How often a machine that is otherwise left alone goes and asks again.</summary>
    private static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(4);

    /// <summary>
    /// Created once by KeepChecking; later calls reuse it.
    /// </summary>
    private static Timer? _recheck;

    /// <summary>The newer build on offer, or <c>null</c> when there is none to offer.</summary>
    internal static UpdateInfo? Available { get; private set; }

    /// <summary>Someone may now offer the update, or no longer has to.</summary>
    internal static event EventHandler? AvailableChanged;

    /// <summary>Whether this build stands alone and this machine can replace it.</summary>
    internal static bool CanReplaceItself
        => string.IsNullOrEmpty(typeof(UpdateService).Assembly.Location) && Environment.ProcessPath is not null;

    /// <summary>Builds what a notice's update names, provided the creator actually signed it.</summary>
    internal static UpdateInfo? Read(JsonElement latest)
    {
        try
        {
            var text = latest.GetProperty("version").GetString() ?? string.Empty;
            var size = latest.GetProperty("size").GetInt64();
            var hash = (latest.GetProperty("sha256").GetString() ?? string.Empty).ToLowerInvariant();
            var signature = latest.GetProperty("signature").GetString() ?? string.Empty;

            // A 64-character lowercase hash matches SHA-256's 32 bytes in hex; a bad version, a
            // non-positive size or another length offers nothing before the signature is checked.
            if (!Version.TryParse(text, out var version) || size <= 0 || hash.Length != 64)
                return null;
            // The signature decides. A tampered notice, or one minted outside the creator's
            // key, simply carries no update.
            if (!LicenseService.SignedByCreator(Encoding.UTF8.GetBytes(SignedText(text, hash, size)),
                                                Convert.FromBase64String(signature)))
            {
                Logger.Warn("The site's update notice isn't signed by the creator; ignoring it");
                return null;
            }
            return new UpdateInfo(version, size, hash);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>What a notice has to say about the build, pinned so the world can't widen what the creator signed.</summary>
    internal static string SignedText(string version, string sha256, long size)
        => $"aldalor-update|{version}|{sha256}|{size}";

    /// <summary>Reflects a status check's latest build, offering an update where there is a newer one.</summary>
    internal static void Note(AppStatus? status)
    {
        // Only a build strictly newer than the running one is offered; an equal or older one, or a
        // null status, clears the offer.
        var offered = status?.Latest is { Version: var version }
                      && version > OnlineService.AppVersion ? status.Latest : null;

        // Record equality compares version, size and digest, so an unchanged notice raises no
        // event.
        if (Equals(offered, Available))
            return;
        Available = offered;
        if (offered is not null)
            Logger.Info("Update available: " + offered.Version.ToString(3));
        AvailableChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Starts asking whether there are updates, once, and keeps asking every few hours after that.
    /// <paramref name="askSoon"/> makes the first check come after a short delay instead of a full interval.
    /// </summary>
    internal static void KeepChecking(bool askSoon)
        => _recheck ??= new Timer(async _ =>
            {
                // The timer callback is async void; this catch keeps a failed check from escaping
                // onto the thread pool.
                try { Note(await OnlineService.GetStatusAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false)); }
                catch (Exception ex) { Logger.Warn("Update check: " + ex.Message); }
            },
            null, askSoon ? TimeSpan.FromSeconds(20) : RecheckEvery, RecheckEvery);

    /// <summary>
    /// Downloads <paramref name="info"/>'s build beside this one's own file, checks it against the
    /// size and digest its notice carried, then puts it in its place.
    /// </summary>
    /// <remarks>
    /// Nothing is put in place unless every check passes: the size (checked while reading) and the digest.
    /// </remarks>
    internal static Task<UpdateOutcome> UpdateAsync(UpdateInfo info, IProgress<double>? progress,
                                                    CancellationToken cancel)
    {
        if (!CanReplaceItself)
            return Task.FromResult(UpdateOutcome.CannotReplace);
        return UpdateAsync(info, Environment.ProcessPath!, progress, cancel);
    }

    internal static async Task<UpdateOutcome> UpdateAsync(UpdateInfo info, string exePath,
        IProgress<double>? progress, CancellationToken cancel)
    {
        // The download lands beside the exe so the later moves stay in the same folder.
        var file = exePath + ".new";
        try
        {
            using var response = await ApiService.Http
                .GetAsync(OnlineService.UpdateFileUrl(info.Version), HttpCompletionOption.ResponseHeadersRead, cancel)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Discard(file, UpdateOutcome.Failed);

            using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            using var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None,
                                                    1 << 16, FileOptions.Asynchronous);
            var buffer = new byte[1 << 16];
            long received = 0;
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            // The header's length is a prompt, not a promise; reading past what was requested
            // could exhaust the disk on a hostile or misbehaving update host.
            // SHA-256 runs while the stream comes, so confirming the build costs no second pass.
            while (true)
            {
                // Allows one byte past the expected size so an oversized download is caught
                // instead of cut off silently; with 100 bytes expected and 100 received, one more
                // byte may still be read.
                var allowed = (int)Math.Min(buffer.Length, info.Size - received + 1);
                if (allowed <= 0) break;
                var read = await stream.ReadAsync(buffer.AsMemory(0, allowed), cancel).ConfigureAwait(false);
                if (read == 0) break;

                received += read;
                digest.AppendData(buffer, 0, read);
                if (received > info.Size)
                    return Discard(file, UpdateOutcome.Failed);
                await output.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                if (info.Size > 0 && progress is not null)
                    progress.Report(received / (double)info.Size);
            }

            // Catches a stream that ended early.
            if (received != info.Size)
                return Discard(file, UpdateOutcome.Failed);

            var bytes = digest.GetHashAndReset();
            var hex = Convert.ToHexString(bytes).ToLowerInvariant();
            if (!LicenseService.EqualHex(hex, info.Sha256))
            {
                Logger.Warn("Downloaded update file doesn't match the certificate's digest; refusing it");
                return Discard(file, UpdateOutcome.Failed);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("UpdateService.UpdateAsync: " + ex.Message);
            return Discard(file, UpdateOutcome.Failed);
        }

        // The digest was taken over the file as it lay on the wire.
        try
        {
            // Any leftover from an earlier update is deleted first, because File.Move will not
            // overwrite an existing file.
            var previous = exePath + ".old";
            if (File.Exists(previous)) File.Delete(previous);
            File.Move(exePath, previous);
            try
            {
                File.Move(file, exePath);
            }
            catch (Exception ex)
            {
                // Moving the old file back keeps an exe at the original path if the new file
                // cannot take its place.
                File.Move(previous, exePath);           // never leave the machine without an exe
                Logger.Warn("UpdateService.UpdateAsync(put the new file in place): " + ex.Message);
                return Discard(file, UpdateOutcome.Failed);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("UpdateService.UpdateAsync(set the old file aside): " + ex.Message);
            return Discard(file, UpdateOutcome.Failed);
        }
        Logger.Info($"Updated to {info.Version.ToString(3)}: replaced '{exePath}' with '{file}'");
        return UpdateOutcome.Updated;
    }

    /// <summary>Tidies a failed attempt's leftover download up, then passes the outcome on.</summary>
    private static UpdateOutcome Discard(string file, UpdateOutcome outcome)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch { }
        return outcome;
    }

    /// <summary>Whether a file can be written beside <paramref name="exePath"/>.</summary>
    private static bool CanWriteBeside(string exePath)
    {
        try
        {
            var probe = exePath + ".probe";
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Relaunches this build so a finished replacement actually runs; <c>false</c> when the environment can't say where it is.</summary>
    internal static bool Restart()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null) return false;
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("UpdateService.Restart", ex);
            return false;
        }
    }

    /// <summary>Clears out an update's leftovers, tolerating failures (they stay locked until the process is gone).</summary>
    internal static void CleanUp()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        foreach (var file in new[] { exe + ".old", exe + ".new", exe + ".probe" })
        {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }
}
