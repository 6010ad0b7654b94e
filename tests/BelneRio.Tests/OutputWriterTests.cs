/*
 * Checks OutputWriter, which writes named text files into a folder and returns null on success or
 * an error prefixed with the file name. It skips content equal to what it last wrote, but rewrites
 * a file that has gone missing and retries a write that failed.
 */
namespace BelneRio.Tests;

public class OutputWriterTests
{
    [Fact]
    public void WritesChangesAndRecreatesDeletedFilesOnly()
    {
        var folder = Path.Combine(TestEnvironment.Folder("writer"), "out");
        var writer = new OutputWriter(folder);
        var path = Path.Combine(folder, "speed.txt");
        Assert.Null(writer.Write(new Dictionary<string, string> { ["speed.txt"] = "58" }));
        Assert.Equal("58", File.ReadAllText(path));
        // Unchanged content is not written again, so an edit by someone else stays.
        File.WriteAllText(path, "edited");
        writer.Write(new Dictionary<string, string> { ["speed.txt"] = "58" });
        Assert.Equal("edited", File.ReadAllText(path));
        File.Delete(path);
        writer.Write(new Dictionary<string, string> { ["speed.txt"] = "58" });
        Assert.Equal("58", File.ReadAllText(path));
        writer.Write(new Dictionary<string, string> { ["speed.txt"] = "60" });
        Assert.Equal("60", File.ReadAllText(path));
        // Only speed.txt is in the folder, so no other file was left behind by any of the writes.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void ReportsAFailedWriteAndRetriesIt()
    {
        var folder = Path.Combine(TestEnvironment.Folder("writer"), "out");
        // A file sitting at the folder path makes the first write fail; once it is deleted, the
        // same content is written, so a failed write is not remembered as done.
        File.WriteAllText(folder, "a file where the folder should be");
        var writer = new OutputWriter(folder);
        Assert.StartsWith("speed.txt: ", writer.Write(new Dictionary<string, string> { ["speed.txt"] = "58", }));
        File.Delete(folder);
        Assert.Null(writer.Write(new Dictionary<string, string> { ["speed.txt"] = "58" }));
        Assert.Equal("58", File.ReadAllText(Path.Combine(folder, "speed.txt")));
    }
}
