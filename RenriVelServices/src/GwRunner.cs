using System.Diagnostics;

namespace RenriVel.Services;

/// <summary>An operation of the floppy controller's tool; the name is the tool's command.</summary>
public enum GwOperation
{
    Read
}

/// <summary>The cylinder range to take (both ends, or the whole disk) and whether to keep raw flux.</summary>
public sealed record GwOptions(int? StartCyl = null, int? EndCyl = null, bool Raw = false);

/// <summary>
/// Runs the floppy controller's command-line tool and turns its output into a capture report,
/// saved beside the image when the run ends.
/// </summary>
public sealed class GwRunner(string executable = "gw")
{
    public CaptureReport? LastReport { get; private set; }

    public string BuildArguments(GwOperation operation, string format, string imagePath, GwOptions options)
    {
        var arguments = $"{operation.ToString().ToLowerInvariant()} --format {format}";
        if (options.StartCyl is not null && options.EndCyl is not null)
            arguments += $" --tracks c={options.StartCyl}-{options.EndCyl}";
        if (options.Raw)
            arguments += " --raw";
        return arguments + $" \"{imagePath}\"";
    }

    public async Task<int> RunAsync(string arguments)
    {
        // Only read, write and erase commands give a report; anything else runs without one.
        var report = LastReport = CaptureReport.FromCommand(arguments);
        using var process = new Process { StartInfo = new ProcessStartInfo(executable, arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false } };
        // Both streams arrive on their own threads; Feed takes the report's lock for each line.
        DataReceivedEventHandler feed = (_, e) => { if (e.Data is not null) report?.Feed(e.Data); };
        process.OutputDataReceived += feed;
        process.ErrorDataReceived += feed;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        if (report is not null)
        {
            report.Finish(process.ExitCode, false);
            CaptureStore.Save(report);
        }
        return process.ExitCode;
    }
}
