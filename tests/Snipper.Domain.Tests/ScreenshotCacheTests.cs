/*
 * Tests the screenshot byte cache. Screenshot's cache directory is static, so the assembly
 * attribute runs the tests one at a time, and TemporaryCacheTests points that directory at a new
 * temporary folder before each test and deletes the folder afterwards. The tests check that bytes
 * can be read until Cleanup, that empty bytes are refused without writing a file, and which files
 * each purge removes.
 */
using Snipper.Domain.Exceptions;
using Snipper.Domain.Models;

// The screenshot cache directory is static, so tests that write screenshots must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Snipper.Domain.Tests
{
    /// <summary>
    /// Points the static screenshot cache at a fresh temporary folder for each test, and removes it after.
    /// </summary>
    public abstract class TemporaryCacheTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test instance its own folder, so no test sees files from another
        /// test.
        /// </summary>
        protected readonly string _cacheDirectory = Path.Combine(Path.GetTempPath(), "snipper-tests-" + Guid.NewGuid());

        protected TemporaryCacheTests()
        {
            // This runs before the body of any derived class's constructor, so every screenshot a
            // test creates is written to this folder.
            Screenshot.OverrideCacheDirectoryForTesting(_cacheDirectory);
        }

        public void Dispose()
        {
            // Deletes the folder together with any screenshot files the test left in it.
            Directory.Delete(_cacheDirectory, recursive: true);
        }
    }

    public class ScreenshotCacheTests : TemporaryCacheTests
    {

        [Fact]
        public void BytesAreReadBackUntilCleanup()
        {
            var screenshot = new Screenshot("Capture 1", [1, 2, 3]);

            Assert.True(screenshot.IsDataAvailable);
            Assert.Equal(new byte[] { 1, 2, 3 }, screenshot.BaseImage);

            screenshot.Cleanup();

            Assert.False(screenshot.IsDataAvailable);
            // Once the bytes are cleaned up, reading BaseImage throws, and the exception carries
            // the screenshot's Id.
            var ex = Assert.Throws<ScreenshotDataUnavailableException>(() => screenshot.BaseImage);
            Assert.Equal(screenshot.Id, ex.ScreenshotId);
        }

        [Fact]
        public void EmptyBytesAreRefused()
        {
            Assert.Throws<ArgumentException>(() => new Screenshot("Empty", []));
            // The empty array is refused before anything is written to the cache folder.
            Assert.Empty(Directory.GetFiles(_cacheDirectory));
        }

        [Fact]
        public void OrphanPurgeRemovesOnlyFilesFromBeforeThisProcess()
        {
            var orphan = new Screenshot("Old", [1]);
            var current = new Screenshot("New", [2]);
            // Each screenshot is stored as {Id}.png in the cache directory; setting its write time
            // a day back makes it look like a file left over from an earlier run.
            File.SetLastWriteTimeUtc(Path.Combine(Screenshot.CacheDirectory, $"{orphan.Id}.png"), DateTime.UtcNow.AddDays(-1));

            // Only the backdated file is removed, so the count is 1.
            Assert.Equal(1, Screenshot.PurgeOrphanedCache());
            Assert.False(orphan.IsDataAvailable);
            Assert.True(current.IsDataAvailable);

            // PurgeEntireCache removes files of any age; it also counts 1, because the orphan is
            // already gone.
            Assert.Equal(1, Screenshot.PurgeEntireCache());
            Assert.False(current.IsDataAvailable);
        }
    }
}
