using System.Diagnostics;
using System.Net.Sockets;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

// Starts the stand-in OCR service (stubs/ocrserver, built by ./test) on a free loopback port.
public class OcrServer : IDisposable
{
    /// <summary>
    /// The server is started with this value, so only requests sending "APPCODE test-appcode" get
    /// past its 403 check.
    /// </summary>
    public const string AppCode = "test-appcode";
    /// <summary>
    /// Walks up from the test binary's folder until one holds src/xmst.csproj.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public readonly int Port;
    readonly Process server;

    public OcrServer()
    {
        // Binding to port 0 lets the OS pick a free loopback port, which is read back and released
        // for the server to take.
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        Port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(Root, "stubs/ocrserver/bin/Debug/net10.0/ocrserver.dll"), Port.ToString(), AppCode])
        {
            RedirectStandardOutput = true,
        });
        // Blocks until the server prints its startup line, which it writes only after its listener
        // has started, so no test sends a request too early.
        server.StandardOutput.ReadLine();
    }

    static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "src/xmst.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    /// <summary>
    /// Ends the server once every test of the class has run.
    /// </summary>
    public void Dispose() => server.Kill();
}

// Each test starts the built xmst.exe under mono, as a user would, from a fresh copy of the build
// output, with stubs/ (notepad.exe, xdg-open) first on PATH and DISPLAY from ./test's Xvfb.
public class XmstTests(OcrServer ocr) : IClassFixture<OcrServer>
{
    static readonly string Pictures = Path.Combine(OcrServer.Root, "tests/pictures");
    /// <summary>
    /// Each test instance gets its own folder, so one test's result files never appear in another's
    /// Results.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("xmst").FullName;
    /// <summary>
    /// A copy of the fixture's port, so a test can point xmst elsewhere, as port = 1 does, without
    /// changing other tests.
    /// </summary>
    int port = ocr.Port;

    // Runs xmst; where a message box is expected, waits for the window named box and closes it.
    // A box without caption is found by its OK button; Mono's WM_NAME garbles non-ASCII captions.
    string Run(string appcode, string box, params string[] args)
    {
        foreach (string file in Directory.GetFiles(Path.Combine(OcrServer.Root, "src/bin/Debug/net48")))
        {
            // A leftover tttt.tts in the build output is not copied, so
            // EmptyAppcodeStopsBeforeAnyFileOrRequest sees only a file xmst itself wrote.
            if (Path.GetFileName(file) != "tttt.tts")
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
        }
        string url = $"http://127.0.0.1:{port}/api/predict/";
        // Both endpoint URLs come from port, so changing port before Run changes where xmst sends
        // its requests.
        File.WriteAllText(Path.Combine(dir, "xmst.exe.config"), $"""
            <configuration><appSettings>
            <add key="appcode" value="{appcode}" />
            <add key="ocr_general" value="{url}ocr_general" />
            <add key="ocr_table_parse" value="{url}ocr_table_parse" />
            </appSettings></configuration>
            """);
        var start = new ProcessStartInfo("mono", [Path.Combine(dir, "xmst.exe"), .. args]) { RedirectStandardOutput = true };
        // Puts the stubs first on PATH in place of notepad.exe and xdg-open; the tests look for
        // "notepad: " and "xdg-open: " lines in the output.
        start.Environment["PATH"] = Path.Combine(OcrServer.Root, "stubs") + ":" + start.Environment["PATH"];
        using var xmst = Process.Start(start);
        // Output is read in the background before any waiting, so xmst cannot block on a full pipe
        // while a box is awaited.
        var output = xmst.StandardOutput.ReadToEndAsync();
        try
        {
            if (box != null)
            {
                // xdotool exits 0 only when a visible window matches the name pattern; timeout
                // caps the wait at 60 seconds, and Return then presses the box's OK.
                Assert.Equal(0, Shell("timeout", "60", "xdotool", "search", "--sync", "--onlyvisible", "--name", box));
                Shell("xdotool", "key", "Return");
            }
            Assert.True(xmst.WaitForExit(60000), "xmst did not end");
        }
        finally
        {
            // Runs even after a failed assertion, so a hung xmst is not left running.
            if (!xmst.HasExited)
            {
                xmst.Kill();
            }
        }
        // Error cases also expect exit code 0, because xmst reports failures in boxes rather than
        // by exiting.
        Assert.Equal(0, xmst.ExitCode);
        return output.Result;
    }

    static int Shell(string command, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(command, args) { RedirectStandardOutput = true });
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Names are sorted for a fixed order; an empty extension matches every file, which the "saves
    /// nothing" tests use.
    /// </summary>
    string[] Results(string extension) =>
        Directory.GetFiles(Path.Combine(dir, "ocr"), "*" + extension).Order().ToArray();

    static string[][] Cells(string workbook)
    {
        using var file = File.OpenRead(workbook);
        // WorkbookFactory opens both .xls and .xlsx; each row from 0 to LastRowNum becomes the
        // string values of its cells.
        var sheet = WorkbookFactory.Create(file).GetSheetAt(0);
        return Enumerable.Range(0, sheet.LastRowNum + 1)
            .Select(r => sheet.GetRow(r).Cells.Select(c => c.StringCellValue).ToArray()).ToArray();
    }

    static void WriteWorkbook(string path, params string[] cells)
    {
        // Builds an .xls with one row of string cells on Sheet1, as input for combine.
        var workbook = new HSSFWorkbook();
        var row = workbook.CreateSheet("Sheet1").CreateRow(0);
        for (int c = 0; c < cells.Length; c++)
        {
            row.CreateCell(c).SetCellValue(cells[c]);
        }
        using var file = File.Create(path);
        workbook.Write(file);
    }

    [Fact]
    public void TextWritesEachLineAndOpensItInNotepad()
    {
        string output = Run(OcrServer.AppCode, null, "text", Path.Combine(Pictures, "text.png"));

        string txt = Assert.Single(Results(".txt"));
        Assert.Equal(["HELLO WORLD", "SECOND LINE"], File.ReadAllLines(txt));
        Assert.Contains("notepad: " + txt, output);
    }

    [Fact]
    public void ExcelSavesAndOpensATableForEachPicture()
    {
        string output = Run(OcrServer.AppCode, null, "excel", Path.Combine(Pictures, "table1.png"), Path.Combine(Pictures, "table2.png"));

        string[] tables = Results(".xlsx");
        Assert.Equal(2, tables.Length);
        Assert.Equal([["NAME", "PRICE"], ["APPLE", "12"]], Cells(tables[0]));
        Assert.Equal([["CITY", "YEAR"], ["PARIS", "1999"], ["ROME", "2004"]], Cells(tables[1]));
        Assert.All(tables, table => Assert.Contains("xdg-open: " + table, output));
    }

    [Fact]
    public void TableSavesTheCurrentPicturesTable()
    {
        string output = Run(OcrServer.AppCode, null, "table", Path.Combine(Pictures, "table1.png"));

        string table = Assert.Single(Results(".xlsx"));
        Assert.Equal([["NAME", "PRICE"], ["APPLE", "12"]], Cells(table));
        Assert.Contains("xdg-open: " + table, output);
    }

    [Fact]
    public void EmptyAppcodeStopsBeforeAnyFileOrRequest()
    {
        // With an empty appcode, xmst must show a box and exit without writing tttt.tts or
        // printing an http error.
        string output = Run("", "^OK$", "excel", Path.Combine(Pictures, "table1.png"));

        Assert.False(File.Exists(Path.Combine(dir, "tttt.tts")));
        Assert.DoesNotContain("http error", output);
        Assert.Empty(Results(""));
    }

    [Theory]
    [InlineData("excel", "^AppCode", "http error code: Forbidden")]
    [InlineData("text", "^OK$", "Forbidden")]
    public void RefusedAppcodeShowsABoxAndSavesNothing(string command, string box, string printed)
    {
        string output = Run("wrong-appcode", box, command, Path.Combine(Pictures, "table1.png"));

        Assert.Contains(printed, output);
        Assert.Empty(Results(""));
    }

    [Theory]
    [InlineData("text")]
    [InlineData("table")]
    [InlineData("excel")]
    public void UnreachableServiceShowsABoxAndSavesNothing(string command)
    {
        // Nothing is expected to listen on port 1, so every request fails to connect.
        port = 1;

        Run(OcrServer.AppCode, "^OK$", command, Path.Combine(Pictures, "table1.png"));

        Assert.Empty(Results(""));
    }

    [Fact]
    public void BlankPictureShowsTheServicesError()
    {
        string output = Run(OcrServer.AppCode, "^OK$", "excel", Path.Combine(Pictures, "blank.png"));

        // The server answers a blank picture with its 400 JSON body, and xmst prints that body.
        Assert.Contains("\"httpcode\":400", output);
        Assert.Empty(Results(""));
    }

    [Fact]
    public void CombineCopiesTheFirstSheetOfEachWorkbookNamedAfterItsFile()
    {
        // a.xls holds two cells and b.xls one, so the combined sheets a and b show that each keeps
        // its own contents.
        WriteWorkbook(Path.Combine(dir, "a.xls"), "alpha", "one");
        WriteWorkbook(Path.Combine(dir, "b.xls"), "beta");

        Run(OcrServer.AppCode, null, "combine", Path.Combine(dir, "out.xls"), Path.Combine(dir, "a.xls"), Path.Combine(dir, "b.xls"));

        using var file = File.OpenRead(Path.Combine(dir, "out.xls"));
        var combined = new HSSFWorkbook(file);
        Assert.Equal(2, combined.NumberOfSheets);
        Assert.Equal("a", combined.GetSheetName(0));
        Assert.Equal("b", combined.GetSheetName(1));
        Assert.Equal(["alpha", "one"], combined.GetSheetAt(0).GetRow(0).Cells.Select(c => c.StringCellValue));
        Assert.Equal(["beta"], combined.GetSheetAt(1).GetRow(0).Cells.Select(c => c.StringCellValue));
    }

    [Fact]
    public void CombineIntoOneOfItsInputsKeepsThatInputsSheet()
    {
        WriteWorkbook(Path.Combine(dir, "a.xls"), "alpha");
        WriteWorkbook(Path.Combine(dir, "b.xls"), "beta");

        // The output path equals the first input, so a.xls is both read and overwritten in one
        // run.
        Run(OcrServer.AppCode, null, "combine", Path.Combine(dir, "a.xls"), Path.Combine(dir, "a.xls"), Path.Combine(dir, "b.xls"));

        using var file = File.OpenRead(Path.Combine(dir, "a.xls"));
        Assert.Equal("alpha", new HSSFWorkbook(file).GetSheet("a").GetRow(0).GetCell(0).StringCellValue);
    }

    [Fact]
    public void CombineShowsAFailureInsteadOfThrowing()
    {
        File.WriteAllText(Path.Combine(dir, "notes.xls"), "not a workbook");

        // A text file named .xls cannot be read as a workbook, so xmst must show a box and still
        // exit with 0.
        Run(OcrServer.AppCode, "^OK$", "combine", Path.Combine(dir, "out.xls"), Path.Combine(dir, "notes.xls"));
    }
}
