/*
 * Checks the name, path and plan rules of ZipEngine, and NativeEngine's argument quoting, by
 * calling them directly without running 7zz. MakePlan is fed in-memory items under an empty x.zip
 * that the constructor writes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace OmniZip.Tests
{
    /// <summary>
    /// The path and plan rules that every open and extraction rests on, and the quoting of the
    /// engine's arguments.
    /// </summary>
    public sealed class RuleTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "omnizip-rules-" + Guid.NewGuid().ToString("N"));

        public RuleTests()
        {
            Directory.CreateDirectory(root);
            File.WriteAllBytes(Path.Combine(root, "x.zip"), new byte[0]);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        Plan MakePlan(bool tidy, params string[] names)
        {
            // Indexes follow list order, and a trailing slash marks a directory, as in ZIP names.
            return ZipEngine.MakePlan(Path.Combine(root, "x.zip"), root, null, tidy, names.Select((name, i) => new Item { Index = i, Name = name, Directory = name.EndsWith("/") }).ToList());
        }

        [Theory]
        [InlineData("a/../../x.txt")]
        [InlineData("/etc/passwd")]
        [InlineData("nul.txt")]
        [InlineData("COM1")]
        [InlineData("docs/name.")]
        [InlineData("name ")]
        public void UnsafeNamesAreRefused(string name)
        {
            // Each name must fail both checks: a parent escape, an absolute path, the Windows
            // device names nul and COM1, and a trailing dot or space.
            Assert.Throws<IOException>(() => ZipEngine.ValidateName(name));
            Assert.Throws<IOException>(() => ZipEngine.SafePath(root, name));
        }

        [Fact]
        public void SafePathRefusesALinkThatLeavesTheRoot()
        {
            // The link points at the temp folder above root, so "link/x.txt" reads as inside root
            // but resolves outside it.
            Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.GetTempPath());
            Assert.Throws<IOException>(() => ZipEngine.SafePath(root, "link/x.txt"));
        }

        [Fact]
        public void MakePlanRefusesCaseTwinsAndAFileWhereAFolderIsNeeded()
        {
            // The first pair differs only in case; in the second, "a" is a file while "a/b.txt"
            // needs a folder "a".
            Assert.Throws<IOException>(() => MakePlan(false, "A.txt", "a.txt"));
            Assert.Throws<IOException>(() => MakePlan(false, "a", "a/b.txt"));
        }

        [Fact]
        public void TidyTrimsOnlyAPrefixThatEveryItemShares()
        {
            var shared = MakePlan(true, "top/", "top/a.txt", "top/sub/b.txt");
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, shared.Items.Select(shared.Relative));
            // With no first folder shared by every item, TrimPrefix stays empty.
            Assert.Equal("", MakePlan(true, "top/a.txt", "other.txt").TrimPrefix);
        }

        [Fact]
        public void ZipInspectRefusesASymbolicLinkEntry()
        {
            string path = Path.Combine(root, "link.zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                zip.CreateEntry("link").ExternalAttributes = unchecked((int)0xA1FF0000);
            Assert.Throws<IOException>(() => new ZipEngine().Inspect(path, root, null, false));
        }

        [Fact]
        public void QuoteDoublesTrailingBackslashesAndRefusesQuotesAndLineBreaks()
        {
            // The trailing backslash is doubled so it cannot escape the closing quote; quotes and
            // line breaks are refused rather than escaped.
            Assert.Equal("\"C:\\out\\\\\"", NativeEngine.Quote("C:\\out\\"));
            Assert.Throws<IOException>(() => NativeEngine.Quote("a\"b"));
            Assert.Throws<IOException>(() => NativeEngine.Quote("a\nb"));
        }
    }
}
