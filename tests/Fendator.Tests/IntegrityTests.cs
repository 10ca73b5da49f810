/*
 * The package check that --verify-integrity and the engine start rest on. No key or signature is
 * made here: the manifest written beside the tests carries bytes that are no signature of it.
 */
namespace Fendator.Tests;

public class IntegrityTests
{
    [Fact]
    public void RefusesAnUnsignedOrMissingManifestAndChecksAgainEachTime()
    {
        var manifest = Path.Combine(AppContext.BaseDirectory, "integrity.json");
        var signature = Path.Combine(AppContext.BaseDirectory, "integrity.sig");
        try
        {
            File.WriteAllText(manifest, """{"files": {}}""");
            File.WriteAllText(signature, Convert.ToBase64String("not a signature"u8.ToArray()));
            var refused = Assert.Throws<InvalidOperationException>(Integrity.Verify);
            Assert.Equal("程序完整性校验失败，请从官网下载并覆盖安装", refused.Message);
            // The refusal is not cached as a pass: with the manifest gone the next call fails on it.
            File.Delete(manifest);
            Assert.Throws<FileNotFoundException>(Integrity.Verify);
        }
        finally { File.Delete(manifest); File.Delete(signature); }
    }
}
