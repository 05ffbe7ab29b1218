// Stand-in for the cloud OCR service that xmst calls (its general and table-parse endpoints),
// for running and testing xmst on this machine. Usage: ocrserver PORT APPCODE
// It listens on 127.0.0.1:PORT, accepts only "Authorization: APPCODE <APPCODE>", and reads each
// picture with Debian's tesseract: ocr_general answers {"ret":[{"word": line}, ...]}, ocr_table_parse
// answers {"tables": base64 of an .xlsx with a row a line and a cell a word}.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NPOI.XSSF.UserModel;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"ocrserver on 127.0.0.1:{args[0]}");
while (true)
{
    var context = listener.GetContext();
    var response = context.Response;
    if (context.Request.Headers["Authorization"] != "APPCODE " + args[1])
    {
        response.StatusCode = 403;
        response.Headers["X-Ca-Error-Message"] = "Invalid AppCode `" + context.Request.Headers["Authorization"] + "`";
        response.Close();
        continue;
    }
    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
    string answer;
    try
    {
        var lines = Recognize(Convert.FromBase64String(JsonNode.Parse(body)["image"].GetValue<string>()));
        if (lines.Count == 0)
        {
            throw new Exception("nothing recognized in the picture");
        }
        answer = context.Request.Url.AbsolutePath.EndsWith("ocr_table_parse")
            ? new JsonObject { ["tables"] = Convert.ToBase64String(Workbook(lines)) }.ToJsonString()
            : new JsonObject { ["ret"] = new JsonArray(lines.Select(l => (JsonNode)new JsonObject { ["word"] = string.Join(" ", l) }).ToArray()) }.ToJsonString();
    }
    catch (Exception e)
    {
        answer = new JsonObject { ["httpcode"] = 400, ["ErrorCode"] = e.Message }.ToJsonString();
    }
    byte[] data = Encoding.UTF8.GetBytes(answer);
    response.ContentType = "application/json; charset=UTF-8";
    response.OutputStream.Write(data);
    response.Close();
}

// The words of each recognized line, lines in reading order.
static List<List<string>> Recognize(byte[] picture)
{
    string file = Path.GetTempFileName();
    File.WriteAllBytes(file, picture);
    var tesseract = Process.Start(new ProcessStartInfo("tesseract", [file, "stdout", "-l", "chi_sim+eng", "--psm", "6", "tsv"])
    {
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    });
    string tsv = tesseract.StandardOutput.ReadToEnd();
    string error = tesseract.StandardError.ReadToEnd();
    tesseract.WaitForExit();
    File.Delete(file);
    if (tesseract.ExitCode != 0)
    {
        throw new Exception("picture not readable: " + error.Trim());
    }
    // Columns: level page block par line word left top width height conf text; level 5 is a word.
    return tsv.Split('\n').Skip(1).Select(row => row.Split('\t'))
        .Where(c => c.Length == 12 && c[0] == "5" && c[11].Trim() != "")
        .GroupBy(c => (c[2], c[3], c[4]))
        .Select(line => line.Select(c => c[11].Trim()).ToList())
        .ToList();
}

static byte[] Workbook(List<List<string>> lines)
{
    var workbook = new XSSFWorkbook();
    var sheet = workbook.CreateSheet("Sheet1");
    for (int r = 0; r < lines.Count; r++)
    {
        var row = sheet.CreateRow(r);
        for (int c = 0; c < lines[r].Count; c++)
        {
            row.CreateCell(c).SetCellValue(lines[r][c]);
        }
    }
    var stream = new MemoryStream();
    workbook.Write(stream);
    return stream.ToArray();
}
