/*
 * Checks the installed package against a signed manifest before the shell or engine use it. The
 * manifest bytes must carry a valid ECDSA signature over SHA-256 for the embedded public key. Then
 * every listed file is hashed and compared, and any .dll or .exe under engine that the manifest
 * does not list fails the check. Success is cached in verified, while a failure throws, so a later
 * call checks again.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fendator;

/// <summary>Native release integrity: manifest signature, packaged files, and unregistered engine modules.</summary>
internal static class Integrity
{
    internal const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEA8mUjF9fTxkaP+4f7XtyQ0giDsbZJEIEjkEyKmlu6T0/T9crFMRlXLVyxse56jlb92l8Z2288AhJNwijcYBQGw==";
    static volatile bool verified;

    internal static void Verify()
    {
        if (verified) return;
        var root = Path.GetFullPath(AppContext.BaseDirectory);
        var manifest = File.ReadAllBytes(Path.Combine(root, "integrity.json"));
        var signature = Convert.FromBase64String(File.ReadAllText(Path.Combine(root, "integrity.sig")));
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (!ecdsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw new InvalidOperationException("程序完整性校验失败，请从官网下载并覆盖安装");
        var files = JsonNode.Parse(manifest)!["files"]!.AsObject();
        foreach (var (relative, expected) in files)
        {
            var path = Path.GetFullPath(Path.Combine(root, relative));
            // Entries that resolve outside the install folder, for example through "..", are
            // rejected like missing files.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new InvalidOperationException("程序文件缺失，请从官网下载并覆盖安装");
            using var stream = File.OpenRead(path);
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected!.ToString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("程序文件已变化，请从官网下载并覆盖安装");
        }
        foreach (var path in Directory.EnumerateFiles(Path.Combine(root, "engine"), "*", SearchOption.AllDirectories))
        {
            // Manifest keys use forward slashes, so the relative path is converted before lookup.
            var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
            if (Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                if (!files.ContainsKey(relative)) throw new InvalidOperationException("发现未登记的程序组件，请重新安装官方版本");
        }
        verified = true;
    }
}
