/*
 * Drives XEN_INSERTTITLE through the stub host. Each test writes drawings in the stub's text
 * format to its own temporary folder, runs the command with a queue of dialog answers and compares
 * the saved files line by line. Answer gives each newly visible form the next queued action, so
 * the answers must be listed in the order the command opens its dialogs. The helpers below build
 * those actions by finding controls by type or caption and clicking buttons by their text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorleNo;
using Xunit;
using Host = Autodesk.AutoCAD.ApplicationServices.Application;

/// <summary>
/// Runs XEN_INSERTTITLE by its name as the host does, answers each dialog as a user would from a
/// Windows Forms timer, and reads back the saved drawings.
/// </summary>
public class InsertTitleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh, randomly named folder,
    /// which Dispose deletes with its contents.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    static readonly string[] Source =
    {
        "BLOCK\tTITLE",
        "ATTDEF\tSHEET\tSheet number\tS?\t10,5,0\t0",
        "ATTDEF\tPROJ\tProject\tP?\t10,15,0\t0",
        "ATTDEF\tDATE\tDate\tD?\t10,25,0\t0",
        "ATTDEF\tLOGO\tLogo\tACME\t0,0,0\t1",
        "LAYOUT\tModel",
        "LAYOUT\tSheet1",
        "INSERT\tTITLE\t100,50,0",
    };

    public InsertTitleTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// With lines it writes the file; with none it only returns the path, which is how Read and
    /// Open resolve a name without overwriting the file.
    /// </summary>
    string Dwg(string name, params string[] lines)
    {
        var file = Path.Combine(folder, name);
        if (lines.Length > 0)
            File.WriteAllLines(file, lines);
        return file;
    }

    string[] Read(string name) { return File.ReadAllLines(Dwg(name)); }

    /// <summary>Runs action while each dialog that opens gets the next answer.</summary>
    static void Answer(Action action, params Action<Form>[] answers)
    {
        var queue = new Queue<Action<Form>>(answers);
        Form last = null;
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                // The timer ticks on the UI thread while the modal dialog's message loop runs, and
                // the last visible open form is taken to be the dialog on top.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                // Comparing with last keeps a dialog that is still open from taking a second
                // answer on a later tick.
                if (form == null || form == last || queue.Count == 0)
                    return;
                last = form;
                var answer = queue.Dequeue();
                form.BeginInvoke(new Action(() => answer(form)));
            };
            timer.Start();
            action();
        }
        // A leftover answer means the command opened fewer dialogs than the test listed.
        Assert.Empty(queue);
    }

    /// <summary>Types XEN_INSERTTITLE at the host's command line; returns what it printed.</summary>
    static string Command(params Action<Form>[] answers)
    {
        var output = new StringWriter();
        // The stub editor and Run both write to Console, so redirecting it captures the command's
        // messages and prompts.
        Console.SetOut(output);
        // The reader holds a single line, so Run executes the command once, then reads null and
        // returns.
        Answer(() => Host.Run(typeof(InsertTitle).Assembly, new StringReader("XEN_INSERTTITLE")), answers);
        return output.ToString();
    }

    static T Find<T>(Control parent) where T : Control { return parent.Controls.OfType<T>().First(); }

    static void Click(Form form, string button)
    {
        form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
    }

    /// <summary>The folder browser: expands My Computer, then each folder of the path.</summary>
    Action<Form> Folder()
    {
        return form =>
        {
            var tree = Find<TreeView>(form);
            var parts = folder.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var node = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "My Computer");
            node.Expand();
            // The child of My Computer whose expanded nodes include the path's first part is where
            // the walk starts, and the path is split on '/'.
            node = node.Nodes.Cast<TreeNode>().First(n => { n.Expand(); return n.Nodes.Cast<TreeNode>().Any(c => c.Text == parts[0]); });
            foreach (var part in parts)
            {
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().First(n => n.Text == part);
            }
            tree.SelectedNode = node;
            Click(form, "OK");
        };
    }

    Action<Form> Open(string name)
    {
        return form =>
        {
            var label = form.Controls.OfType<Label>().First(l => l.Text == "File name:");
            // The file name box is the combo box on the same row as the "File name:" label, and
            // the full path is typed into it.
            form.Controls.OfType<ComboBox>().First(c => c.Top == label.Top).Text = Dwg(name);
            Click(form, "Open");
        };
    }

    static Action<Form> Select(string block)
    {
        return form =>
        {
            var list = Find<ListBox>(form);
            list.SelectedItem = block;
            Click(form, "OK");
        };
    }

    static Action<Form> Type(string text)
    {
        return form =>
        {
            Find<TextBox>(form).Text = text;
            Click(form, "OK");
        };
    }

    /// <summary>
    /// The edit form: adds counters (each start value is the next answer), puts each value after
    /// the tag of its line, adds the extra lines and clicks OK.
    /// </summary>
    static Action<Form> Edit(string[] values, string extra = "", int counters = 0)
    {
        return form =>
        {
            for (int i = 0; i < counters; i++)
                Click(form, "Add Numeric Counter");
            var box = Find<TextBox>(form);
            var lines = box.Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // values[i] is appended to line i and later lines are kept, with extra added after the
            // last line; in the first test "A-1 // first sheet" goes onto the fourth line.
            box.Text = string.Join("\r\n", lines.Select((l, i) => i < values.Length ? l + values[i] : l)) + extra;
            Click(form, "OK");
        };
    }

    [Fact]
    public void InsertsOnEveryPaperLayoutAndUpdatesExistingReferences()
    {
        Dwg("source.dwg", Source);
        Dwg("A.dwg", "LAYOUT\tModel", "LAYOUT\tSheet1", "LAYOUT\tSheet2");
        Dwg("B.dwg", "BLOCK\tTitle", "LAYOUT\tModel", "LAYOUT\tSheet1", "INSERT\tTitle\t0,0,0",
            "ATTRIB\tSHEET\told\t0,0,0", "ATTRIB\tPROJ\told\t0,0,0", "ATTRIB\tDATE\told\t0,0,0");

        // Sorted by prompt: Date, Logo, Project, Sheet number.
        Command(Folder(), Open("source.dwg"), Select("TITLE"),
            Edit(new[] { "", "", "", "A-1 // first sheet" }, "sheet B-2\r\ndate !-\r\n"));

        // Each ATTRIB position is its ATTDEF position plus the insertion point, so SHEET gets
        // 10,5,0 + 100,50,0 = 110,55,0. The constant LOGO gets no ATTRIB.
        var inserted = new[] { "INSERT\tTITLE\t100,50,0", "ATTRIB\tSHEET\tA-1\t110,55,0", "ATTRIB\tPROJ\tP?\t110,65,0", "ATTRIB\tDATE\t\t110,75,0" };
        // A receives the block (the first six source lines) and an insert on both paper layouts,
        // but none on Model.
        Assert.Equal(Source.Take(6).Concat(new[] { "LAYOUT\tSheet1" }).Concat(inserted).Concat(new[] { "LAYOUT\tSheet2" }).Concat(inserted), Read("A.dwg"));
        // B already has a reference on Sheet1, so no insert is added. SHEET and DATE change while
        // PROJ keeps "old", and its block record stays without definitions.
        Assert.Equal(new[] { "BLOCK\tTitle", "LAYOUT\tModel", "LAYOUT\tSheet1", "INSERT\tTitle\t0,0,0",
            "ATTRIB\tSHEET\tA-1\t0,0,0", "ATTRIB\tPROJ\told\t0,0,0", "ATTRIB\tDATE\t\t0,0,0" }, Read("B.dwg"));
        Assert.Equal(Source, Read("source.dwg"));
    }

    [Fact]
    public void CountersStepOncePerPaperLayoutAcrossFilesInNameOrder()
    {
        Dwg("source.dwg", Source);
        Dwg("A10.dwg", "BLOCK\tTITLE", "LAYOUT\tModel", "LAYOUT\tL1", "INSERT\tTITLE\t0,0,0", "ATTRIB\tSHEET\t\t0,0,0", "LAYOUT\tL2");
        Dwg("A2.dwg", "LAYOUT\tModel", "LAYOUT\tL1");

        Command(Folder(), Open("source.dwg"), Select("TITLE"), Edit(new[] { "", "", "", "{0}-{1}" }, counters: 2), Type("1"), Type("10"));

        Assert.Equal("ATTRIB\tSHEET\t1-10\t0,0,0", Read("A10.dwg")[4]);
        // A10 sorts before A2 by ordinal comparison, so A2's L1 is the third paper layout and each
        // counter has stepped twice: 1+2=3 and 10+2=12.
        Assert.Equal("ATTRIB\tSHEET\t3-12\t110,55,0", Read("A2.dwg")[8]);
    }

    [Fact]
    public void UndefinedCountersAndStartsThatAreNoNumberAreRefused()
    {
        Dwg("source.dwg", Source);
        Dwg("A.dwg", "LAYOUT\tModel", "LAYOUT\tL1");

        // The answers are used in the order the dialogs open: a start, an alert, the edit form
        // again, a start that is no number, its alert and a valid start.
        Command(Folder(), Open("source.dwg"), Select("TITLE"), Edit(new[] { "", "", "", "{1}" }, counters: 1), Type("1"),
            alert => alert.Close(),
            form => { Click(form, "Add Numeric Counter"); Click(form, "Add Numeric Counter"); Click(form, "OK"); },
            Type("five"), alert => alert.Close(), Type("5"));

        Assert.Equal("ATTRIB\tSHEET\t5\t110,55,0", Read("A.dwg")[8]);
    }

    [Fact]
    public void InsertsTheChosenBlockOrEndsWhenTheSourceHasNoneOrNoneIsChosen()
    {
        Dwg("empty.dwg", "LAYOUT\tModel", "LAYOUT\tL1");
        Dwg("source.dwg", Source.Take(5).Concat(new[] { "BLOCK\tFRAME", "ATTDEF\tNAME\tName\tN?\t1,1,0\t0", "LAYOUT\tL1", "INSERT\tFRAME\t5,5,0" }).ToArray());
        Dwg("A.dwg", "LAYOUT\tModel", "LAYOUT\tL1");

        // empty.dwg holds no block definition, so the command ends after the open dialog.
        Assert.Contains("Block not found in selected drawing!", Command(Folder(), Open("empty.dwg")));
        Command(Folder(), Open("source.dwg"), form => Click(form, "Cancel"));
        Assert.Equal(new[] { "LAYOUT\tModel", "LAYOUT\tL1" }, Read("A.dwg"));

        List<string> offered = null;
        Command(Folder(), Open("source.dwg"), form => { offered = Find<ListBox>(form).Items.Cast<string>().ToList(); Select("FRAME")(form); },
            Edit(new[] { "Bob" }));

        // Blocks are offered in the order they appear in the source file.
        Assert.Equal(new[] { "TITLE", "FRAME" }, offered);
        // Only FRAME is copied. Its NAME attribute sits at 1,1,0 + 5,5,0 = 6,6,0.
        Assert.Equal(new[] { "BLOCK\tFRAME", "ATTDEF\tNAME\tName\tN?\t1,1,0\t0", "LAYOUT\tModel", "LAYOUT\tL1", "INSERT\tFRAME\t5,5,0",
            "ATTRIB\tNAME\tBob\t6,6,0" }, Read("A.dwg"));
    }

    [Fact]
    public void ClosingTheEditFormChangesNoDrawing()
    {
        Dwg("source.dwg", Source);
        Dwg("A.dwg", "LAYOUT\tModel", "LAYOUT\tL1");

        Command(Folder(), Open("source.dwg"), Select("TITLE"), form => form.Close());

        Assert.Equal(new[] { "LAYOUT\tModel", "LAYOUT\tL1" }, Read("A.dwg"));
    }

    [Fact]
    public void SimpleDialogsFollowTheScreenDpi()
    {
        var input = "1";
        var width = 0;
        Answer(() => SimpleDlg.ShowInputBoxDialog("Counter", "Start", ref input), form => { width = form.ClientSize.Width; Type("7")(form); });
        Answer(() => SimpleDlg.ShowInputBoxDialog("Counter", "Start", ref input), form => { Find<TextBox>(form).Text = "8"; Click(form, "Cancel"); });

        // gx(400) at the tests' X server's 144 DPI.
        Assert.Equal(600, width);
        // Cancel leaves input at 7 from the first dialog, even though 8 was typed.
        Assert.Equal("7", input);
    }
}
