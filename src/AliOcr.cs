/*
 * Sends images to an OCR web service whose endpoints come from app settings, authenticating each
 * POST with an "APPCODE" Authorization header, and turns the JSON replies into files under the
 * "ocr" folder beside the executable. Text and Excel(int) read a fixed temporary image,
 * "tttt.tts", from the startup folder. Excel(ArrayList) first re-encodes each listed image into
 * that same file, so the other two depend on a caller having written it beforehand. Text posts to
 * "ocr_general" and writes the recognised words to a .txt file; both Excel overloads post to
 * "ocr_table_parse", decode the base64 "tables" field into an .xlsx and open it. ExcelCombine is
 * static and merges the first sheet of several .xls workbooks into one. Most service and decoding
 * errors are shown in message boxes instead of being thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms; // 使用的时候需要添加引用"System.Windows.Form"
using System.Net;
using System.IO;
using System.Web;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;

namespace xmst
{
    /// <summary>
    /// 购买地址：https://market.console.aliyun.com/imageconsole/#/buy/cn-shanghai/ocr?tracelog=giftpurchase_ocr_general
    /// </summary>
    public class AliOcr
    {
        /// <summary>
        /// 提供参数：
        /// APPCODE
        /// </summary>
        String appcode;
        /// <summary>
        /// Stores the key that every request sends. An empty string is accepted here; only the list
        /// overload of Excel rejects it.
        /// </summary>
        public AliOcr(String appcode)
        {
            this.appcode = appcode;
        }
        /// <summary>
        /// Posts the temporary image to the general OCR endpoint, then writes one line per entry of
        /// the reply's "ret" array to a timestamped .txt file. The "ocr" folder is not created
        /// here, so File.WriteAllText needs it to exist already.
        /// </summary>
        public void Text()
        {
            String url = Path.Combine(System.Windows.Forms.Application.StartupPath, "tttt.tts");
            // 读取图像
            FileStream inFile = new FileStream(url, FileMode.Open);
            BinaryReader binaryReader = new BinaryReader(inFile);
            // Convert.ToInt32 throws OverflowException for a file longer than int.MaxValue bytes,
            // so this read is limited to images under 2 GB.
            byte[] binaryData = binaryReader.ReadBytes(Convert.ToInt32(inFile.Length));
            binaryReader.Close();
            inFile.Close();
            // 转base64
            string base64 = Convert.ToBase64String(binaryData);

            var querys = "";
            // The body is built by string concatenation. Base64 output contains only letters,
            // digits, '+', '/' and '=', so it needs no JSON escaping inside the quotes.
            var bodys = "{\"image\":\"" + base64 + "\",\"configure\":{\"min_size\":16,\"output_prob\":true,\"output_keypoints\":false}}";
            // AppSettings returns null for a missing key, and url2.Contains below then throws
            // NullReferenceException.
            var url2 = ConfigurationManager.AppSettings["ocr_general"];
            var method = "POST";
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;

            if (0 < querys.Length)
            {
                url2 = url2 + "?" + querys;
            }

            // The validation callback is only installed on the https path. Because
            // ServicePointManager is static, the callback stays in force for every later request
            // in the process.
            if (url2.Contains("https://"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new
                    System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                httpRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url2));
            }
            else
            {
                httpRequest = (HttpWebRequest)WebRequest.Create(url2);
            }
            httpRequest.Method = method;
            // The header value is the literal word APPCODE, a space and then the stored key, for
            // example "APPCODE abc123".
            httpRequest.Headers.Add("Authorization", "APPCODE " + appcode);
            //根据API的要求，定义相对应的Content-Type
            httpRequest.ContentType = "application/json; charset=UTF-8";
            try
            {
                if (0 < bodys.Length)
                {
                    byte[] data = Encoding.UTF8.GetBytes(bodys);
                    using (Stream stream = httpRequest.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                // A failed TLS check or an unreachable host raises WebException with a null
                // Response. The catch below turns that into the "网络请求出错" box.
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (WebException ex)
            {
                httpResponse = (HttpWebResponse)ex.Response;
                // No connection or no answer: there is no response to read.
                if (httpResponse == null)
                {
                    MessageBox.Show("网络请求出错:" + ex.Message);
                    return;
                }
            }
            // These lines write diagnostics to the console only; nothing reads them back.
            Console.WriteLine(httpResponse.StatusCode);
            Console.WriteLine(httpResponse.Method);
            Console.WriteLine(httpResponse.Headers);
            // A refused request (a wrong appcode gets 403) carries its reason in the header, not JSON.
            if (httpResponse.StatusCode != HttpStatusCode.OK)
            {
                // The status is cast to int so that the message shows a number, for example 403,
                // instead of the enum name.
                MessageBox.Show(String.Format("PDF识别出现问题，代码{0}，信息{1}", (int)httpResponse.StatusCode, httpResponse.GetResponseHeader("X-Ca-Error-Message")));
                httpResponse.Close();
                return;
            }
            Stream st = httpResponse.GetResponseStream();
            StreamReader reader = new StreamReader(st, Encoding.GetEncoding("utf-8"));
            string result = reader.ReadToEnd();
            reader.Close();
            Console.WriteLine("\n");
            // Parsing throws JsonReaderException when the body is not JSON, and nothing in this
            // method catches it.
            JObject jo = JObject.Parse(result);
            // Convert.ToString(null) returns "", so a reply without "httpcode" counts as success.
            // Only a non-empty "httpcode" value marks the reply as an error.
            if (Convert.ToString(jo["httpcode"]).Length > 0)
            {
                MessageBox.Show(String.Format("PDF识别出现问题，代码{0}，信息{1}", jo["httpcode"], jo["ErrorCode"]));
            }
            else
            {
                StringBuilder text = new StringBuilder();
                // A successful reply without "ret" makes jo["ret"] null, and the foreach then
                // throws.
                foreach(JToken j in jo["ret"])
                {
                    // Concatenating a JToken with a string uses the token's ToString, so a string
                    // "word" gets its raw text without JSON quotes. An entry without "word" adds
                    // an empty line.
                    text.Append(j["word"] + "\r\n");
                }
                // ToFileTimeUtc counts 100-nanosecond ticks, so each run gets a new, time-ordered
                // file name.
                string saveFile= Path.Combine(System.Windows.Forms.Application.StartupPath, "ocr", DateTime.Now.ToFileTimeUtc().ToString()+".txt");
                File.WriteAllText(saveFile,text.ToString());
                // Notepad is started by name, so this step needs Windows, unlike the Unix branch
                // in Excel.
                System.Diagnostics.Process.Start("notepad.exe",saveFile);
            }
        }

        /// <summary>
        /// Takes the list of image paths and sends each one to the table-parse endpoint. Each
        /// result is saved as its own .xlsx and opened. An empty appcode stops everything before any
        /// file is touched.
        /// </summary>
        public void Excel(ArrayList files)
        {
            // A null appcode makes Equals throw NullReferenceException instead of showing this
            // box.
            if(appcode.Equals(""))
            {
                MessageBox.Show("appcode填写错误，请打开菜单'设置'填写");
                return;
            }
            // Each element is cast to string, so a non-string entry in the ArrayList throws
            // InvalidCastException and ends the whole loop.
            foreach (string tu in files)
            {
                // Bitmap accepts any format that GDI+ can read, and Save re-encodes it as JPEG.
                // The service therefore always receives JPEG bytes, whatever the source format.
                // The .tts extension has no effect because the format is given explicitly.
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(tu);
                bmp.Save(Path.Combine(System.Windows.Forms.Application.StartupPath, "tttt.tts"), System.Drawing.Imaging.ImageFormat.Jpeg);
                // Disposing releases GDI+'s lock on the source file before the next image is
                // loaded. The temp file is overwritten on each pass, so only one image is ever
                // held there.
                bmp.Dispose();

                var url = Path.Combine(System.Windows.Forms.Application.StartupPath, "tttt.tts");
                var bodys = "{\"format\": \"xlsx\", \"finance\": false, \"dir_assure\": false}";
                var method = "POST";
                var url2 = ConfigurationManager.AppSettings["ocr_table_parse"];
                string body_str;
                // url is built from the startup folder, so this test decides whether the image
                // goes as a base64 string or as the text of url itself.
                if (url.StartsWith("http"))
                {
                    body_str = "{" + "\"image\":\"" + url + "\"," + "\"configure\":" + bodys + "}";
                }
                else
                {
                    // 带上前缀(base64URLencode)，body是base64string
                    FileStream inFile = new FileStream(url, FileMode.Open);
                    BinaryReader binaryReader = new BinaryReader(inFile);
                    byte[] binaryData = binaryReader.ReadBytes(Convert.ToInt32(inFile.Length));
                    binaryReader.Close();
                    inFile.Close();
                    // 转base64
                    string base64 = Convert.ToBase64String(binaryData);

                    body_str = "{" + "\"image\":\"" + base64 + "\"," + "\"configure\":" + bodys + "}";
                }
                // POST方法
                HttpWebRequest httpRequest = null;
                HttpWebResponse httpResponse = null;
                // The callback is reassigned for every image. The process-wide handler is simply
                // replaced with an equivalent delegate each time.
                ServicePointManager.ServerCertificateValidationCallback = new
                    System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                httpRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url2));

                httpRequest.Method = method;
                httpRequest.Headers.Add("Authorization", "APPCODE " + appcode);
                httpRequest.ContentType = "application/json; charset=UTF-8";

                try
                {
                    if (0 < body_str.Length)
                    {
                        byte[] data = Encoding.UTF8.GetBytes(body_str);
                        using (Stream stream = httpRequest.GetRequestStream())
                        {
                            stream.Write(data, 0, data.Length);
                        }
                    }
                    httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                }
                catch (WebException ex)
                {
                    // A non-success status raises WebException. Its Response still carries the
                    // status and the X-Ca-Error-Message header that the branch below inspects.
                    // No connection or no answer leaves no Response; the next image is tried.
                    httpResponse = (HttpWebResponse)ex.Response;
                    if (httpResponse == null)
                    {
                        MessageBox.Show("网络请求出错:" + ex.Message);
                        continue;
                    }
                }
                // Apart from the AppCode case below, a non-OK reply only reaches the console, and
                // the loop moves on to the next image without a message box.
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    // example for parameter error
                    Console.WriteLine("http error code: " + httpResponse.StatusCode);
                    Console.WriteLine("error in header: " + httpResponse.GetResponseHeader("X-Ca-Error-Message"));
                    Console.WriteLine("error in body: ");
                    //请求体
                    Stream stbody = httpResponse.GetResponseStream();
                    StreamReader readerbody = new StreamReader(stbody, Encoding.GetEncoding("utf-8"));
                    Console.WriteLine(readerbody.ReadToEnd());
                    // String.Contains compares ordinally and is case-sensitive, so only a header
                    // containing exactly "AppCode" triggers the box.
                    if (httpResponse.GetResponseHeader("X-Ca-Error-Message").Contains("AppCode"))
                    {
                        MessageBox.Show(String.Format("appcode错误，请打开菜单'设置'填写,错误信息{0}", httpResponse.GetResponseHeader("X-Ca-Error-Message")), "AppCode错误");
                    }
                    // Closing the reader also closes the response stream, which releases the
                    // connection for the next request.
                    readerbody.Close();
                }
                else
                {
                    Stream st = httpResponse.GetResponseStream();
                    StreamReader reader = new StreamReader(st, Encoding.GetEncoding("utf-8"));
                    String result = reader.ReadToEnd();
                    reader.Close();
                    Console.WriteLine(result);
                    // 处理数据
                    JObject jo = JObject.Parse(result);
                    //判断http问题
                    if (Convert.ToString(jo["httpcode"]).Length > 0)
                    {
                        MessageBox.Show(String.Format("PDF识别出现问题，代码{0}，信息{1}", jo["httpcode"], jo["ErrorCode"]));
                        // A service-side error skips only this image; later images are still sent.
                        continue;
                    }
                    else
                    {
                        // "tables" holds the workbook as base64 text. ToString on a string token
                        // yields that text without JSON quotes, which WriteExcel then decodes.
                        result = jo["tables"].ToString();
                        String saveFile = Path.Combine(System.Windows.Forms.Application.StartupPath, "ocr", DateTime.Now.ToFileTimeUtc().ToString() + ".xlsx");

                        WriteExcel(result, saveFile);
                        // Starting the file path opens it with whatever program the shell
                        // associates with .xlsx; Mono on Linux cannot, so xdg-open does it there.
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                        {
                            System.Diagnostics.Process.Start("xdg-open", saveFile);
                        }
                        else
                        {
                            System.Diagnostics.Process.Start(saveFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies sheet 0 of each input into a new workbook, naming the sheet after the input's
        /// file name, and writes the result to excelfile. HSSFWorkbook reads the binary .xls
        /// format, so an .xlsx input throws here and ends up in the catch, which shows the error in
        /// a box.
        /// </summary>
        public static void ExcelCombine(ArrayList combineFiles,String excelfile)
        {
            FileStream fileexcelw = null;
            FileStream file = null;
            try
            {
                HSSFWorkbook workbookw = new HSSFWorkbook();
                foreach (string c in combineFiles)
                {
                    // Only the latest input stream is held in file, so the catch closes just the
                    // one that was open when the failure happened; earlier inputs were closed at
                    // the end of their own pass.
                    file = new FileStream(c, FileMode.Open, FileAccess.Read);
                    HSSFWorkbook workbook = new HSSFWorkbook(file);
                    HSSFSheet sheet = workbook.GetSheetAt(0) as HSSFSheet;
                    // The sheet name is the text between the last directory separator and the last
                    // dot. For example, "C:\app\ocr\132.xls" becomes "132". A path with no dot after
                    // the last separator gives a negative length, and Substring throws.
                    String name = c.Substring(c.LastIndexOf(Path.DirectorySeparatorChar) + 1, c.LastIndexOf(".") - c.LastIndexOf(Path.DirectorySeparatorChar) -1);
                    sheet.CopyTo(workbookw, name, true, true);
                    file.Close();
                }
                // FileMode.Create truncates the output only once every input is read, so an output
                // that is also an input, or an earlier result, survives a failed read.
                fileexcelw = new FileStream(excelfile, FileMode.Create);
                workbookw.Write(fileexcelw);
                fileexcelw.Close();
            }catch(Exception e)
            {
                // Closing a FileStream twice is harmless, so this is fine even if the failure came
                // after the last input was closed.
                file?.Close();
                fileexcelw?.Close();
                MessageBox.Show("Excel合并出错:"+e.Message);
            }
        }

        /// <summary>
        /// Does the same as one pass of the list overload for an image already saved in tttt.tts,
        /// but returns instead of continuing when no response arrives.
        /// </summary>
        public void Excel(int time)
        {
            var url = Path.Combine(System.Windows.Forms.Application.StartupPath, "tttt.tts");
            var bodys = "{\"format\": \"xlsx\", \"finance\": false, \"dir_assure\": false}";
            var method = "POST";
            var url2 = ConfigurationManager.AppSettings["ocr_table_parse"];

            string body_str;
            if (url.StartsWith("http"))
            {
                body_str = "{" + "\"image\":\"" + url + "\"," + "\"configure\":" + bodys + "}";
            }
            else
            {
                // 带上前缀(base64URLencode)，body是base64string
                FileStream inFile = new FileStream(url, FileMode.Open);
                BinaryReader binaryReader = new BinaryReader(inFile);
                byte[] binaryData = binaryReader.ReadBytes(Convert.ToInt32(inFile.Length));
                binaryReader.Close();
                inFile.Close();
                // 转base64
                string base64 = Convert.ToBase64String(binaryData);

                body_str = "{" + "\"image\":\"" + base64 + "\"," + "\"configure\":" + bodys + "}";
            }


            // POST方法
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;
            ServicePointManager.ServerCertificateValidationCallback = new
                System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
            httpRequest = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url2));

            httpRequest.Method = method;
            httpRequest.Headers.Add("Authorization", "APPCODE " + appcode);
            httpRequest.ContentType = "application/json; charset=UTF-8";
            try
            {
                if (0 < body_str.Length)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body_str);
                    using (Stream stream = httpRequest.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (WebException ex)
            {
                httpResponse = (HttpWebResponse)ex.Response;
                if (httpResponse == null)
                {
                    MessageBox.Show("网络请求出错:" + ex.Message);
                    return;
                }
            }
            // Here the AppCode message points to the 'VIP设置' menu rather than '设置'; otherwise the
            // handling matches the list overload.
            if (httpResponse.StatusCode != HttpStatusCode.OK)
            {
                // example for parameter error
                Console.WriteLine("http error code: " + httpResponse.StatusCode);
                Console.WriteLine("error in header: " + httpResponse.GetResponseHeader("X-Ca-Error-Message"));
                Console.WriteLine("error in body: ");
                //请求体
                Stream stbody = httpResponse.GetResponseStream();
                StreamReader readerbody = new StreamReader(stbody, Encoding.GetEncoding("utf-8"));
                Console.WriteLine(readerbody.ReadToEnd());
                if (httpResponse.GetResponseHeader("X-Ca-Error-Message").Contains("AppCode"))
                {
                    MessageBox.Show(String.Format("appcode错误，请打开菜单'VIP设置'填写,错误信息{0}", httpResponse.GetResponseHeader("X-Ca-Error-Message")), "AppCode错误");
                }
                readerbody.Close();
            }
            else
            {
                Stream st = httpResponse.GetResponseStream();
                StreamReader reader = new StreamReader(st, Encoding.GetEncoding("utf-8"));
                String result = reader.ReadToEnd();
                reader.Close();
                Console.WriteLine(result);
                // 处理数据
                JObject jo = JObject.Parse(result);
                //判断http问题
                if (Convert.ToString(jo["httpcode"]).Length > 0)
                {
                    MessageBox.Show(String.Format("PDF识别出现问题，代码{0}，信息{1}", jo["httpcode"], jo["ErrorCode"]));
                }
                else
                {
                    result = jo["tables"].ToString();
                    String saveFile = Path.Combine(System.Windows.Forms.Application.StartupPath, "ocr", DateTime.Now.ToFileTimeUtc().ToString() + ".xlsx");

                    WriteExcel(result, saveFile);
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                    {
                        System.Diagnostics.Process.Start("xdg-open", saveFile);
                    }
                    else
                    {
                        System.Diagnostics.Process.Start(saveFile);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a certificate only when there are no policy errors. A name mismatch or an
        /// untrusted chain fails the handshake, and the request throws WebException with no
        /// Response.
        /// </summary>
        private bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Decodes base64 text into bytes and writes them to saveFile. Any failure is shown in a
        /// box and not rethrown, so callers still go on to open saveFile.
        /// </summary>
        private void WriteExcel(string base64, string saveFile)
        {
            try
            {
                // Convert.FromBase64String ignores whitespace such as CR and LF, so this
                // replacement leaves the decoded bytes unchanged.
                base64 = base64.Replace("\n", "\r\n");
                // 文件写
                FileStream file = new FileStream(saveFile, FileMode.OpenOrCreate, FileAccess.Write);

                // Text that is not valid base64 throws FormatException, which the catch below
                // reports.
                byte[] bytes = Convert.FromBase64String(base64);
                file.Write(bytes, 0, bytes.Length);
                file.Close();
            }
            catch(Exception e)
            {
                MessageBox.Show("保存excel出故障了"+e.Message);
            }
        }

    }
}
