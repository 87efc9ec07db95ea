using RenriVel.Services;

// Run from the repository root: the stand-in for the floppy tool and its drive is stubs/gw.
var runner = new GwRunner(Path.GetFullPath("stubs/gw"));
var folder = Directory.CreateTempSubdirectory("renrivel-example-").FullName;

// A simulated 1.44 MB disk holding the given files goes into the stand-in's drive.
var disk = Path.Combine(folder, "disk.img");
var blank = Fat12Image.Create("ibm.1440", "EXAMPLE");
blank.ImportFiles(args);
blank.SaveCopy(disk);
var written = Fat12Image.Open(disk);
var bad = written.Entries().Where(e => e.Cluster >= 2)
    .Select(e => written.Bpb.DataStart + (e.Cluster - 2) * written.Bpb.SectorsPerCluster);
Environment.SetEnvironmentVariable("GW_DISK", disk);
Environment.SetEnvironmentVariable("GW_BAD", string.Join(",", bad));

// The first read loses the first sector of each file.
var read = Path.Combine(folder, "read.img");
await runner.RunAsync(runner.BuildArguments(GwOperation.Read, "ibm.1440", read, new GwOptions()));
Console.WriteLine($"Read {read}: {runner.LastReport?.Summary()}");

// A second pass reads them back and Rescue Read merges them into a new copy.
Environment.SetEnvironmentVariable("GW_BAD", null);
var rescue = await RescueReader.ReadAsync(runner, read, new GwOptions());
Console.WriteLine($"Rescued {rescue.ImagePath}: {rescue.Recovered} sectors recovered, {rescue.Remaining} missing, {rescue.Conflicts} conflicts");
foreach (var entry in Fat12Image.Open(rescue.ImagePath).Entries())
    Console.WriteLine(entry);
