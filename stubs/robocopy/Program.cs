// Stand-in for Windows' robocopy.exe, which does not exist on Linux. Written from the switches that
// Many Copy passes, it really copies: robocopy <source> <dest> [names…] [switches]. On Windows the
// real robocopy is used instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

var positional = new List<string>();
var switches = new List<string>();
foreach (string arg in args)
{
    // Source and dest come first and may be absolute Linux paths, so only later arguments can be switches.
    if (positional.Count >= 2 && arg.StartsWith('/'))
    {
        switches.Add(arg);
    }
    else
    {
        positional.Add(arg);
    }
}

bool recurse = false, includeSame = false, noFileList = false, tee = false;
// Retries and wait default to 0 here, so a failed copy is tried once, whereas robocopy without /R
// and /W retries a million times with 30 seconds between attempts.
int threads = 8, retries = 0, waitSeconds = 0, packetGapMs = 0;
string? logPath = null;
foreach (string sw in switches)
{
    string name = sw.Split(':')[0].ToUpperInvariant();
    string value = sw.Length > name.Length ? sw[(name.Length + 1)..] : "";
    switch (name)
    {
        case "/E": recurse = true; break;
        case "/IS": includeSame = true; break;
        case "/NFL": noFileList = true; break;
        case "/TEE": tee = true; break;
        case "/LOG": logPath = value; break;
        case "/MT": threads = int.Parse(value); break;
        case "/R": retries = int.Parse(value); break;
        case "/W": waitSeconds = int.Parse(value); break;
        case "/IPG": packetGapMs = int.Parse(value); break;
        // These switches are accepted but change nothing here, since only file data and last-write
        // time are copied. Robocopy instead copies security with /SEC, restarts copies with /Z and
        // includes tweaked files with /IT.
        case "/IT": case "/Z": case "/COMPRESS": case "/SEC": case "/COPY": case "/NP": case "/BYTES": case "/FP": case "/NDL":
            break;
        default:
            Console.WriteLine($"ERROR : Invalid Parameter : {sw}");
            return 16;
    }
}

if (positional.Count < 2)
{
    Console.WriteLine("ERROR : Invalid Parameter : source and destination are required.");
    return 16;
}

string source = Path.GetFullPath(positional[0]);
string dest = Path.GetFullPath(positional[1]);
string[] names = positional.Skip(2).ToArray();

using StreamWriter? log = logPath is null ? null : new StreamWriter(logPath, append: false);
var outputLock = new object();
void Write(string line)
{
    lock (outputLock)
    {
        log?.WriteLine(line);
        if (log is null || tee)
        {
            Console.WriteLine(line);
        }
    }
}

Write("-------------------------------------------------------------------------------");
Write($"   Source : {source}{Path.DirectorySeparatorChar}");
Write($"     Dest : {dest}{Path.DirectorySeparatorChar}");
Write("-------------------------------------------------------------------------------");

if (!Directory.Exists(source))
{
    Write($"{DateTime.Now:yyyy/MM/dd HH:mm:ss} ERROR 2 (0x00000002) Accessing Source Directory {source}");
    return 16;
}

long dirsTotal = 0, dirsCopied = 0;
var work = new List<(string From, string To)>();
long extras = 0;
void Collect(string fromDir, string toDir)
{
    dirsTotal++;
    if (!Directory.Exists(toDir))
    {
        Directory.CreateDirectory(toDir);
        dirsCopied++;
    }

    IEnumerable<string> files = names.Length > 0
        ? names.Select(n => Path.Combine(fromDir, n)).Where(File.Exists)
        : Directory.EnumerateFiles(fromDir);
    foreach (string file in files)
    {
        work.Add((file, Path.Combine(toDir, Path.GetFileName(file))));
    }

    if (names.Length == 0)
    {
        extras += Directory.EnumerateFiles(toDir).Count(f => !File.Exists(Path.Combine(fromDir, Path.GetFileName(f))));
    }

    if (recurse)
    {
        foreach (string sub in Directory.EnumerateDirectories(fromDir))
        {
            Collect(sub, Path.Combine(toDir, Path.GetFileName(sub)));
        }
    }
}

try
{
    Collect(source, dest);
}
catch (Exception ex)
{
    Write($"{DateTime.Now:yyyy/MM/dd HH:mm:ss} ERROR 5 (0x00000005) Creating Destination Directory {dest}\n{ex.Message}");
    return 16;
}

long filesCopied = 0, filesSkipped = 0, filesFailed = 0, bytesTotal = 0, bytesCopied = 0, bytesSkipped = 0, bytesFailed = 0;
Parallel.ForEach(work, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) }, item =>
{
    var from = new FileInfo(item.From);
    var to = new FileInfo(item.To);
    Interlocked.Add(ref bytesTotal, from.Length);
    if (!includeSame && to.Exists && to.Length == from.Length && to.LastWriteTimeUtc == from.LastWriteTimeUtc)
    {
        Interlocked.Increment(ref filesSkipped);
        Interlocked.Add(ref bytesSkipped, from.Length);
        return;
    }

    string kind = !to.Exists ? "New File"
        : to.LastWriteTimeUtc < from.LastWriteTimeUtc ? "Newer"
        : to.LastWriteTimeUtc > from.LastWriteTimeUtc ? "Older"
        : "Same";
    for (int attempt = 0; ; attempt++)
    {
        try
        {
            CopyFile(from, to.FullName);
            if (!noFileList)
            {
                Write($"\t    {kind,-10}\t\t{from.Length,10}\t{from.FullName}");
            }

            Interlocked.Increment(ref filesCopied);
            Interlocked.Add(ref bytesCopied, from.Length);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Write($"{DateTime.Now:yyyy/MM/dd HH:mm:ss} ERROR 5 (0x00000005) Copying File {from.FullName}\n{ex.Message}");
            if (attempt >= retries)
            {
                Interlocked.Increment(ref filesFailed);
                Interlocked.Add(ref bytesFailed, from.Length);
                return;
            }

            Thread.Sleep(TimeSpan.FromSeconds(waitSeconds));
        }
    }
});

Write("-------------------------------------------------------------------------------");
Write("");
Write($"{"",15}{"Total",10}{"Copied",10}{"Skipped",10}{"Mismatch",10}{"FAILED",10}{"Extras",10}");
Write(Row("Dirs", dirsTotal, dirsCopied, dirsTotal - dirsCopied, 0, 0, 0));
Write(Row("Files", work.Count, filesCopied, filesSkipped, 0, filesFailed, extras));
Write(Row("Bytes", bytesTotal, bytesCopied, bytesSkipped, 0, bytesFailed, 0));

// Exit bit 4, which robocopy sets for mismatched files or folders, and the Mismatch column are
// never set here.
return (filesCopied > 0 ? 1 : 0) + (extras > 0 ? 2 : 0) + (filesFailed > 0 ? 8 : 0);

static string Row(string name, params long[] values) =>
    $"{name + " :",15}" + string.Concat(values.Select(v => $"{v,10}"));

void CopyFile(FileInfo from, string to)
{
    // Copied in 64 KiB packets so /IPG can pause between them.
    var buffer = new byte[64 * 1024];
    using (var input = from.OpenRead())
    using (var output = new FileStream(to, FileMode.Create, FileAccess.Write))
    {
        int read;
        while ((read = input.Read(buffer)) > 0)
        {
            output.Write(buffer, 0, read);
            if (packetGapMs > 0)
            {
                Thread.Sleep(packetGapMs);
            }
        }
    }

    File.SetLastWriteTimeUtc(to, from.LastWriteTimeUtc);
}
