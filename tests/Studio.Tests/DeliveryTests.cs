/*
 * Builds a small volume of random files in a per-test temp folder and runs DeliveryPackager.Make
 * over it. Each result is then checked from outside with SharpZipLib: AES-256 entries whose bytes
 * match the source, parts that each open alone, refusal of a second run unless Replace is set, and
 * failure on a wrong password.
 */
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using Studio.Formats.Delivery;

namespace Studio.Tests;

/// <summary>The `package` command's job: a folder zipped with AES-256, split into parts, checked, and read back.</summary>
public sealed class DeliveryTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own uniquely named folder,
    /// which Dispose then deletes with everything under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("delivery").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Volume()
    {
        // Five files of 300,000 random bytes each: odd i go to TEXT (1, 3, 5) and even i to IMAGES
        // (2, 4). Random bytes barely compress, so the zipped data stays near 1.5 MB.
        var source = Path.Combine(_root, "VOL001");
        for (var i = 1; i <= 5; i++)
        {
            var folder = Path.Combine(source, i % 2 == 0 ? "IMAGES" : "TEXT");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, $"ABC{i:D4}.bin"), RandomNumberGenerator.GetBytes(300_000));
        }
        return source;
    }

    private static byte[] ReadEntry(ZipFile zip, ZipEntry entry)
    {
        // Reading the whole entry through the input stream makes decryption and the entry checks
        // run, so a wrong password fails here rather than when the ZipFile opens.
        using var stream = zip.GetInputStream(entry);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public void PackagesAFolderIntoLockedPartsThatEachOpenOnTheirOwn()
    {
        var source = Volume();
        var password = DeliveryPackager.NewPassword();
        var result = DeliveryPackager.Make(new DeliveryOptions
        {
            SourceFolder = source, OutputFolder = Path.Combine(_root, "out"), Name = "VOL001", Password = password, PartBytes = 700_000,
        });

        Assert.True(result.Checked);
        Assert.Empty(result.Problems);
        // About 1.5 MB cut at 700,000 bytes a part needs three parts.
        Assert.Equal(3, result.Parts.Count);
        Assert.Equal(5, result.Files.Count);
        // The manifest is expected to hold one line more than the five packaged files.
        Assert.Equal(6, File.ReadAllLines(result.ManifestPath).Length);
        Assert.Contains(result.Parts[0].Sha256, File.ReadAllText(result.ReceiptPath));
        var read = 0;
        foreach (var part in result.Parts)
        {
            // Every part is opened on its own with the same password, so no file may be split
            // across parts for these reads to succeed.
            using var zip = new ZipFile(part.Path) { Password = password };
            foreach (ZipEntry entry in zip)
            {
                Assert.True(entry.IsCrypted);
                Assert.Equal(256, entry.AESKeySize);
                // entry.Name is the path relative to the source folder, so joining it back onto
                // the source finds the original file to compare byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, entry.Name)), ReadEntry(zip, entry));
                read++;
            }
        }
        Assert.Equal(5, read);
    }

    [Fact]
    public void AWrongPasswordDoesNotOpenThePackage()
    {
        var result = DeliveryPackager.Make(new DeliveryOptions
        {
            SourceFolder = Volume(), OutputFolder = Path.Combine(_root, "out"), Name = "VOL001", Password = "right password", Check = false,
        });

        Assert.False(result.Checked);
        using var zip = new ZipFile(result.Parts.Single().Path) { Password = "wrong password" };
        // ThrowsAny because a wrong AES password can surface as more than one exception type; with
        // Check = false the result reports the package as unchecked.
        Assert.ThrowsAny<Exception>(() => ReadEntry(zip, zip[0]));
    }

    [Fact]
    public void AnOldPackageIsReplacedOnlyWhenAsked()
    {
        var options = new DeliveryOptions { SourceFolder = Volume(), OutputFolder = Path.Combine(_root, "out"), Name = "VOL001", Password = "first one", PartBytes = 700_000 };
        DeliveryPackager.Make(options);

        // The same name in the same output folder without Replace is refused.
        Assert.Throws<ArgumentException>(() => DeliveryPackager.Make(options));
        // No password and the default part size: the replacement is one unencrypted zip named
        // VOL001.zip, and the earlier .part files are gone from the folder.
        var again = DeliveryPackager.Make(new DeliveryOptions { SourceFolder = options.SourceFolder, OutputFolder = options.OutputFolder, Name = "VOL001", Replace = true });

        Assert.Empty(again.Problems);
        Assert.Equal([Path.Combine(options.OutputFolder, "VOL001.zip")], again.Parts.Select(p => p.Path));
        Assert.DoesNotContain(Directory.GetFiles(options.OutputFolder), f => f.Contains(".part"));
        using var zip = new ZipFile(again.Parts[0].Path);
        Assert.False(zip[0].IsCrypted);
    }
}
