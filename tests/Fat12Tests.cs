/*
 * Tests for Fat12Image and Fat12Bpb that build floppy images with Create, save them to a shared
 * temp folder and reopen them from disk, so each test checks writing and parsing together. One
 * helper edits the raw bytes of a saved image so that it holds a directory. Other tests cover
 * imports, blank formats and images that must be refused.
 */
using RenriVel.Services;

public class Fat12Tests
{
    /// <summary>
    /// One temp folder per test run, shared by every test here; tests that need their own image
    /// give it a Guid name.
    /// </summary>
    static readonly string Folder = Directory.CreateTempSubdirectory("fat12-").FullName;

    /// <summary>
    /// Writing the same name twice overwrites the file and returns the same path, which the
    /// duplicate import test relies on.
    /// </summary>
    static string WriteFile(string name, byte[] data)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    // A 720K image holding HELLO.TXT and a directory SUB whose one entry, INNER.TXT, shares
    // HELLO.TXT's cluster.
    static string ImageWithSubdirectory()
    {
        var image = Fat12Image.Create("ibm.720", "Browse me");
        // A 32-byte FAT directory entry: an 8.3 name padded to 11 bytes, 0x20 (archive) at
        // attribute offset 11, first cluster 2 at offset 26, and size 5 (the length of "hello") at
        // offset 28.
        var inner = new byte[32];
        "INNER   TXT"u8.CopyTo(inner);
        inner[11] = 0x20;
        inner[26] = 2;
        inner[28] = 5;
        // SUB goes in as an ordinary file whose contents are that entry, so the entry lands in
        // SUB's data cluster.
        image.ImportFiles([WriteFile("hello.txt", "hello"u8.ToArray()), WriteFile("sub", inner)]);
        var path = Path.Combine(Folder, Guid.NewGuid() + ".img");
        image.SaveCopy(path);
        var bytes = File.ReadAllBytes(path);
        // Slot index 2 of the root directory, which the test takes to be SUB's entry; setting
        // attribute 0x10 marks it as a directory, and the size field is cleared to the zero that
        // directories carry.
        int subEntry = image.Bpb.RootStart * 512 + 2 * 32;
        bytes[subEntry + 11] = 0x10;
        bytes.AsSpan(subEntry + 28, 4).Clear();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void BrowsesAnImageWithItsSubdirectories()
    {
        var path = ImageWithSubdirectory();
        Assert.True(Fat12Image.CanOpen(path));
        var image = Fat12Image.Open(path);
        // The label is stored upper-cased: "Browse me" becomes "BROWSE ME".
        Assert.Equal("BROWSE ME", image.Label);
        // 713 clusters of 1024 bytes, two of them taken.
        Assert.Equal(711 * 1024, image.FreeBytes);
        // Entries walks into directories and lists a child after its parent, with a slash-joined
        // path.
        Assert.Equal(["HELLO.TXT", "SUB", "SUB/INNER.TXT"], image.Entries().Select(e => e.Path));
        Assert.True(image.Entries()[1].IsDirectory);
    }

    [Fact]
    public void ExtractsAFileFromASubdirectory()
    {
        var image = Fat12Image.Open(ImageWithSubdirectory());
        // INNER.TXT points at cluster 2 with size 5, so it reads back HELLO.TXT's bytes.
        Assert.Equal("hello"u8.ToArray(), image.ReadFile(image.Entries().Single(e => e.Name == "INNER.TXT")));
        Assert.Throws<InvalidOperationException>(() => image.ReadFile(image.Entries().Single(e => e.IsDirectory)));
        // An entry built by the test rather than returned by Entries is refused with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => image.ReadFile(new Fat12Entry("X.TXT", "X.TXT", false, 5, 2, 0)));
    }

    [Fact]
    public void ImportsFilesAndSavesACopyBesideTheSource()
    {
        var source = Path.Combine(Folder, Guid.NewGuid() + ".img");
        Fat12Image.Create("ibm.1440").SaveCopy(source);
        var image = Fat12Image.Open(source);
        var data = new byte[3000];
        Random.Shared.NextBytes(data);
        // Importing one path twice gives a second short name with a ~1 suffix, and the names come
        // back in import order.
        Assert.Equal(["DATA.BIN", "DATA~1.BIN"], image.ImportFiles([WriteFile("data.bin", data), WriteFile("data.bin", data)]));
        Assert.True(image.Modified);
        // Saving over the file the image was opened from is refused, while a new path works.
        Assert.Throws<IOException>(() => image.SaveCopy(source));
        var copy = source + ".copy.img";
        image.SaveCopy(copy);
        Assert.Equal(data, Fat12Image.Open(copy).ReadFile(Fat12Image.Open(copy).Entries()[1]));
        // Imports stay in memory until saved, so the source file still has no entries.
        Assert.Empty(Fat12Image.Open(source).Entries());
    }

    [Fact]
    public void AnImportThatDoesNotFitLeavesTheImageUnchanged()
    {
        var image = Fat12Image.Create("ibm.160");
        var free = image.FreeBytes;
        var small = WriteFile("small.txt", new byte[10]);
        // With large exactly filling FreeBytes, the 10-byte file takes space as well, so the pair
        // cannot fit; the import must then add neither file and leave Modified false.
        var large = WriteFile("large.bin", new byte[free]);
        Assert.Throws<IOException>(() => image.ImportFiles([small, large]));
        Assert.Equal(free, image.FreeBytes);
        Assert.Empty(image.Entries());
        Assert.False(image.Modified);
    }

    [Theory]
    [InlineData("ibm.360", 720, 2)]
    [InlineData("ibm.1440", 2880, 1)]
    [InlineData("ibm.2880", 5760, 2)]
    public void CreatesABlankImageOfAnIbmFormat(string format, int sectors, int sectorsPerCluster)
    {
        var path = Path.Combine(Folder, Guid.NewGuid() + ".img");
        // "new/disk" comes back as "NEW_DISK", with the slash replaced and the letters
        // upper-cased.
        Fat12Image.Create(format, "new/disk").SaveCopy(path);
        Assert.Equal(sectors * 512, new FileInfo(path).Length);
        Assert.True(Fat12Image.CanOpen(path));
        var image = Fat12Image.Open(path);
        Assert.Equal("NEW_DISK", image.Label);
        Assert.Equal(sectorsPerCluster, image.Bpb.SectorsPerCluster);
        Assert.Equal((long)image.Bpb.Clusters * image.Bpb.ClusterBytes, image.FreeBytes);
    }

    [Theory]
    [InlineData("amiga.amigados")]
    [InlineData("ibm.nosuch")]
    public void CreateRefusesAFormatThatIsNoIbmPcFloppy(string format)
        => Assert.Throws<InvalidOperationException>(() => Fat12Image.Create(format));

    [Fact]
    public void TheBpbRejectsImagesThatAreNotMountable()
    {
        var path = Path.Combine(Folder, Guid.NewGuid() + ".img");
        Fat12Image.Create("ibm.720").SaveCopy(path);
        var bytes = File.ReadAllBytes(path);
        // Read checks the BPB against the given length, so a length one sector short makes it
        // return null.
        Assert.NotNull(Fat12Bpb.Read(bytes, bytes.Length));
        Assert.Null(Fat12Bpb.Read(bytes, bytes.Length - 512));
        File.WriteAllBytes(path, bytes[..^512]);
        Assert.False(Fat12Image.CanOpen(path));
        Assert.Throws<InvalidDataException>(() => Fat12Image.Open(path));
        // Offset 21 is the BPB media descriptor byte; 0x12 is not a FAT media value, so Read
        // returns null even though the length matches.
        bytes[21] = 0x12;
        Assert.Null(Fat12Bpb.Read(bytes, bytes.Length));
    }
}
