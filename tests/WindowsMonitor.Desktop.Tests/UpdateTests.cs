/*
 * Checks UpdateService against the in-process hub. A release is offered only when its version is
 * newer than the running one, and a download is written beside the executable and checked against
 * the offered hash. StartWithReleaseAsync passes the release version and file to the hub through
 * environment variables, clearing them again once the hub has started. Percentages records each
 * progress report for the download asserts.
 */
using WindowsMonitor.Desktop.Services;
using Xunit;

namespace WindowsMonitor.Desktop.Tests;

public class UpdateTests
{
    /// <summary>
    /// Collects every reported percentage in order, so the test can check the last value and how
    /// many reports came.
    /// </summary>
    private sealed class Percentages : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }

    /// <summary>Starts the stand-in serving <paramref name="file"/> as desktop <paramref name="version"/>, as its settings name it.</summary>
    private static async Task<TestHub> StartWithReleaseAsync(string version, string file)
    {
        // These must be set before the hub starts, which is why the finally block can clear them
        // as soon as StartAsync returns.
        Environment.SetEnvironmentVariable("DesktopRelease__Version", version);
        Environment.SetEnvironmentVariable("DesktopRelease__File", file);
        try
        {
            return await TestHub.StartAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("DesktopRelease__Version", null);
            Environment.SetEnvironmentVariable("DesktopRelease__File", null);
        }
    }

    [Fact]
    public async Task Only_a_newer_hub_release_is_offered_and_its_download_is_checked()
    {
        var release = Path.GetTempFileName();
        var bytes = new byte[300_000];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(release, bytes);
        using var updates = new UpdateService();
        try
        {
            // A release at the running version and a hub with no release both give no offer.
            await using (var same = await StartWithReleaseAsync(UpdateService.CurrentVersion, release))
                Assert.Null(await updates.CheckAsync(same.Url));
            await using (var none = await TestHub.StartAsync())
                Assert.Null(await updates.CheckAsync(none.Url));

            await using var hub = await StartWithReleaseAsync("99.1.0", release);
            // A trailing slash on the URL must not break the check.
            var offer = await updates.CheckAsync(hub.Url + "/");
            Assert.Equal("99.1.0", offer?.Version);

            var progress = new Percentages();
            var staged = await updates.DownloadAsync(hub.Url, offer!, progress);
            try
            {
                // The download goes next to the executable with ".new" added; its bytes must match
                // the served file, and progress must end at 100 after more than one report.
                Assert.Equal(UpdateService.ExecutablePath + ".new", staged);
                Assert.Equal(bytes, await File.ReadAllBytesAsync(staged));
                Assert.Equal(100, progress[^1]);
                Assert.True(progress.Count > 1);
            }
            finally
            {
                File.Delete(staged);
            }

            // A hash different from the offered one makes the download fail with
            // InvalidOperationException, and no staged file is left behind.
            var tampered = new DesktopUpdateOffer { Version = offer!.Version, Sha256 = new string('0', 64) };
            await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAsync(hub.Url, tampered, new Percentages()));
            Assert.False(File.Exists(staged));
        }
        finally
        {
            File.Delete(release);
        }
    }

    [Fact]
    public void A_version_is_newer_only_when_it_is_greater_as_a_version()
    {
        // Versions compare by number, part by part: 1.10.0 beats 1.9.0 although it sorts lower as
        // text; equal, older or unparsable versions are not newer.
        Assert.True(UpdateService.IsNewer("1.10.0", "1.9.0"));
        Assert.False(UpdateService.IsNewer("1.0.0", "1.0.0"));
        Assert.False(UpdateService.IsNewer("1.0.0", "1.0.1"));
        Assert.False(UpdateService.IsNewer("latest", "1.0.0"));
    }
}
