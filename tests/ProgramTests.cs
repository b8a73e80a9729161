/*
 * Runs Pad and ImageThumbnailer through the Main of their built exe files, which the project
 * references copy beside this assembly, on data that each test makes in a new temporary folder.
 * The tests share one class because they redirect the process's console.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh instance and so a folder of its own; the GUID in "N" form adds no
    /// hyphens to the folder name.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pad-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// These hold what the last Run wrote. They are set in its finally block, so they can be read
    /// even after a run that threw.
    /// </summary>
    private string output, errors;

    private string NotesFolder { get { return Path.Combine(dir, "notes"); } }
    private string NotesFile { get { return Path.Combine(NotesFolder, "notes.json"); } }

    public ProgramTests()
    {
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Deletes the whole temporary tree, including any notes, self-test and report folders that the
    /// runs created.
    /// </summary>
    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Runs the exe's entry point in this process and returns its Main result as the exit code. The
    /// old writers are restored in finally, so a run that throws does not leave later tests writing
    /// into a dead StringWriter.
    /// </summary>
    private int Run(string program, params string[] args)
    {
        TextWriter oldOutput = Console.Out, oldErrors = Console.Error;
        var newOutput = new StringWriter();
        var newErrors = new StringWriter();
        Console.SetOut(newOutput);
        Console.SetError(newErrors);
        try { return AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program + ".exe"), args); }
        finally
        {
            Console.SetOut(oldOutput);
            Console.SetError(oldErrors);
            output = newOutput.ToString();
            errors = newErrors.ToString();
        }
    }

    /// <summary>
    /// Every call overwrites the same document.json, which sits outside the notes folder so that it
    /// never mixes with Pad's own files.
    /// </summary>
    private int Write(string json)
    {
        string file = Path.Combine(dir, "document.json");
        File.WriteAllText(file, json);
        return Run("Pad", "write", NotesFolder, file);
    }

    [Fact]
    public void ThumbnailIsDrawnNearTheBottomOnTheColourOfPixelFourFour()
    {
        string source = Path.Combine(dir, "logo.png"), target = Path.Combine(dir, "icon.png");
        using (var image = new Bitmap(40, 20))
        {
            using (Graphics g = Graphics.FromImage(image)) g.Clear(Color.Blue);
            image.SetPixel(4, 4, Color.Red);
            image.Save(source);
        }
        Assert.Equal(0, Run("ImageThumbnailer", source, target, "200", "0.5", "0.1"));
        // The expected text comes from Color.FromArgb rather than Color.Red, because a named
        // colour prints its name while a colour built from values prints its ARGB parts.
        Assert.Equal("bg " + Color.FromArgb(255, 0, 0), output.Trim());
        using (var thumbnail = new Bitmap(target))
        {
            Assert.Equal(new Size(200, 200), thumbnail.Size);
            // w = 100, h = 50, x = 50, y = 200 - 50 - 20 = 130: blue four pixels inside each edge,
            // the canvas red four pixels outside.
            foreach (var p in new[] { new Point(54, 155), new Point(145, 155), new Point(100, 134), new Point(100, 175) })
                Assert.Equal(Color.Blue.ToArgb(), thumbnail.GetPixel(p.X, p.Y).ToArgb());
            // With the box from x 50 to 149 and y 130 to 179, these points lie five pixels past
            // each edge.
            foreach (var p in new[] { new Point(45, 155), new Point(154, 155), new Point(100, 125), new Point(100, 184) })
                Assert.Equal(Color.Red.ToArgb(), thumbnail.GetPixel(p.X, p.Y).ToArgb());
        }
    }

    [Fact]
    public void WrittenNotesReadBackAndTheFirstSaveIsKept()
    {
        // The read comes before any write, so the folder does not exist yet, and the result is an
        // empty document.
        Assert.Equal(0, Run("Pad", "read", NotesFolder));
        Assert.Equal("{\"notes\":[],\"categories\":[]}", output.Trim());
        string first = "{\"notes\":[{\"id\":\"a\",\"body\":\"first\"}],\"categories\":[{\"id\":\"c\",\"name\":\"Work\"}]}";
        string second = "{\"notes\":[{\"id\":\"a\",\"body\":\"second\"}],\"categories\":[]}";
        Assert.Equal(0, Write(first));
        Assert.Equal(0, Write(second));
        Assert.Equal(0, Run("Pad", "read", NotesFolder));
        // An exact match also requires the write to keep the input's key order and compact form.
        Assert.Equal(second, output.Trim());
        // The backup holds the content that the second write replaced, which is the first
        // document, byte for byte.
        Assert.Equal(first, File.ReadAllText(Path.Combine(NotesFolder, "notes.previous.json")));
    }

    [Fact]
    public void DamagedNotesFailTheReadAndStayByteForByte()
    {
        // Valid JSON but for one byte that is not UTF-8, which only the strict decoder refuses.
        byte[] damaged = Encoding.UTF8.GetBytes("[{\"id\":\"a\",\"body\":\"?\"}]");
        // Index 19 is the character inside the body string, so the rest stays well-formed JSON.
        damaged[19] = 0xFF;
        Directory.CreateDirectory(NotesFolder);
        File.WriteAllBytes(NotesFile, damaged);
        Assert.Equal(1, Run("Pad", "read", NotesFolder));
        Assert.Equal("Pad's notes file could not be read. It has been kept unchanged at " + NotesFile, errors.Trim());
        Assert.Equal(damaged, File.ReadAllBytes(NotesFile));
    }

    [Fact]
    public void InvalidDocumentsAreRefusedAndTheNotesStay()
    {
        // A bare array of notes is accepted as a write document, just like the object form.
        Assert.Equal(0, Write("[{\"id\":\"a\",\"body\":\"kept\"}]"));
        string before = File.ReadAllText(NotesFile);
        string note = "A saved note is not valid. The previous notes have been preserved.";
        // The notes cases are a duplicate id, an empty id and a number as a body. The last case
        // has a category with no name, which gets its own message.
        string[,] cases =
        {
            { "[{\"id\":\"x\",\"body\":\"\"},{\"id\":\"x\",\"body\":\"\"}]", note },
            { "[{\"id\":\"\",\"body\":\"\"}]", note },
            { "[{\"id\":\"x\",\"body\":1}]", note },
            { "{\"notes\":[],\"categories\":[{\"id\":\"c\"}]}", "A saved category is not valid." }
        };
        for (int i = 0; i < cases.GetLength(0); i++)
        {
            Assert.Equal(1, Write(cases[i, 0]));
            Assert.Equal(cases[i, 1], errors.Trim());
            // Each refused write must leave the file exactly as the valid write left it.
            Assert.Equal(before, File.ReadAllText(NotesFile));
        }
    }

    [Fact]
    public void SelfTestPassesOnANewFolderAndRefusesOneThatIsNotEmpty()
    {
        // The folder is not created beforehand; a path that does not exist yet counts as new.
        string folder = Path.Combine(dir, "self-test");
        Assert.Equal(0, Run("Pad", "self-test", folder));
        Assert.Contains("\"ok\":true", File.ReadAllText(Path.Combine(folder, "self-test.json")));
        // The passed run leaves the folder not empty; a second run must change none of its files.
        Func<string> files = () => string.Join("|", Array.ConvertAll(Directory.GetFileSystemEntries(folder), f => f + File.ReadAllText(f)));
        string before = files();
        Assert.Equal(1, Run("Pad", "self-test", folder));
        Assert.Equal("Use a new empty self-test folder.", errors.Trim());
        Assert.Equal(before, files());
    }

    [Fact]
    public void ReportsListNewestFirst()
    {
        // The padded name and message show that the saved line is trimmed and the kind is
        // capitalised.
        Assert.Equal(0, Run("Pad", "feedback", dir, "issue", " Ann ", " It crashes "));
        string issue = output.Trim();
        // The pause makes the two millisecond timestamps differ, so the newest-first order is
        // fixed.
        Thread.Sleep(20);
        Assert.Equal(0, Run("Pad", "feedback", dir, "recommendation", "", "Add tags"));
        string recommendation = output.Trim();
        Assert.Matches(@"^Issue · Ann · \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", issue);
        Assert.Matches(@"^Recommendation · \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", recommendation);
        Assert.Equal(0, Run("Pad", "feedback", dir));
        // Untrimmed output is compared, so exactly two lines must be printed.
        Assert.Equal(recommendation + Environment.NewLine + issue + Environment.NewLine, output);
    }

    [Fact]
    public void FeedbackWithoutAKnownKindOrAMessageIsRefusedBeforeTheFolderIsMade()
    {
        Assert.Equal(1, Run("Pad", "feedback", dir, "praise", "Ann", "Nice"));
        Assert.Equal("Write your feedback first.", errors.Trim());
        Assert.Equal(1, Run("Pad", "feedback", dir, "issue", "Ann", " "));
        Assert.Equal("Write your feedback first.", errors.Trim());
        // Both refusals happen before FeedbackReports is created.
        Assert.False(Directory.Exists(Path.Combine(dir, "FeedbackReports")));
        // Four arguments match no branch, so the usage line is printed with exit code 2.
        Assert.Equal(2, Run("Pad", "feedback", dir, "issue"));
        Assert.StartsWith("Usage: Pad ", errors);
    }

    [Fact]
    public void ListSkipsNamesThatAreNotGuidsAndFailsOnAnotherProductsReport()
    {
        Assert.Equal(0, Run("Pad", "feedback", dir, "issue", "", "It crashes"));
        // After one save, the single file in the folder is that report.
        string folder = Path.Combine(dir, "FeedbackReports"), report = Directory.GetFiles(folder)[0];
        File.WriteAllText(Path.Combine(folder, "draft.json"), "not a report");
        Assert.Equal(0, Run("Pad", "feedback", dir));
        Assert.StartsWith("Issue · ", output);
        // If the report did not contain this compact text, Replace would change nothing and the
        // run at 214 would not fail.
        File.WriteAllText(report, File.ReadAllText(report).Replace("\"app\":\"Pad\"", "\"app\":\"Other\""));
        Assert.Equal(1, Run("Pad", "feedback", dir));
        Assert.Equal("A saved report is unreadable.", errors.Trim());
    }
}
