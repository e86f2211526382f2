/*
 * Turns a recorded session into an illustrated instruction PDF. It keeps each high-level command
 * that is not cut and has a documentation entry that is not hidden. For each one it crops the
 * command's screenshot to the clamped crop rectangle, saves it as a JPEG in pdfImages and adds an
 * HTML table row. The rows are written to recording.html, which wkhtmltopdf then converts. It
 * relies on the class's videoFile, imageDir, toolsDir, docuFile and gl_Obj being set beforehand.
 */
namespace videoEdit.logic
{
    #region using

    using System;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    #endregion

    public partial class VideoEditClass
    {
        #region Public Methods and Operators

        /// <summary>
        /// Returns the path of the PDF; with no outputFile given, the name comes from videoFile,
        /// e.g. rec.mp4 becomes rec.pdf.
        /// </summary>
        public string makePdf(string outputFile = "", string lsAbsolutePath = "")
        {
            if (outputFile == "")
                outputFile = videoFile.Replace(".mp4", ".pdf");

            writeToLogFile("starting makepdf");
            var cmdImages = imageDir + "/cmdImages/";

            var pdfImages = imageDir + "/pdfImages/";
            var instructionFolder = imageDir + "/instruction/";

            // A missing screenshot folder aborts with ArgumentException before any folder or file
            // is created.
            if (!Directory.Exists(cmdImages))
                throw new ArgumentException("cmdImgsFolder not found:" + cmdImages);


            if (!Directory.Exists(pdfImages))
                Directory.CreateDirectory(pdfImages);

            // Errors creating the instruction folder are ignored here, so they only surface when
            // recording.html is written.
            try
            {
                if (!Directory.Exists(instructionFolder))
                    Directory.CreateDirectory(instructionFolder);
            }
            catch
            {
            }
            writeToLogFile("pdfimgsfolder is " + pdfImages);

            writeToLogFile("gl_obj sourcevideo:" + gl_Obj.videoPath);

            writeToLogFile("docufile is: " + docuFile);

            // Starts white so the first row flips to #eeeeee; rows then alternate gray and white.
            var backgroundcolor = "#ffffff";
            // One table row per step. The page lives in instructionFolder and finds the cropped
            // images in ../pdfImages/, or below lsAbsolutePath (imageDir's address, e.g. its URL)
            // when that is given.
            var tableRows = string.Empty;
            // With no lsAbsolutePath, an image src becomes ../pdfImages/12.jpg, resolved from the
            // instruction folder.
            var imagesPath = lsAbsolutePath != "" ? lsAbsolutePath : "..";

            var encoderParams = new EncoderParameters(1);

            // One quality-60 JPEG setting is shared by every crop saved in the loop.
            encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, 60L);
            foreach (dynamic cmdObj in gl_Obj.highlevelCmds)
            {
                NameValueCollection cmdAttributes = cmdObj;
                writeToLogFile("id: " + cmdAttributes["id"].ToString());
                if (cmdAttributes["isCut"] == "true")
                    continue;
                try
                {
                    // Steps are matched to their documentation entry by id; an empty collection
                    // means no entry, so the step gets no row.
                    NameValueCollection docuCommand = collectionFromList(gl_Obj.docuCmds, "id", cmdAttributes["id"]);

                    if (docuCommand.Count == 0)
                        continue;

                    writeToLogFile("docucmdhidden: " + docuCommand["hidden"]);
                    if (docuCommand["hidden"] == "true")
                        continue;
                    writeToLogFile("now cropping");
                    writeToLogFile("videowidth: " + gl_Obj.recordingConf["videoScreenWidth"]);
                    writeToLogFile("videoScreenHeight: " + gl_Obj.recordingConf["videoScreenHeight"]);
                    writeToLogFile("cropCoords: " + docuCommand["cropCoords"].ToString());
                    // The entries are read as x, y, width and height, in the order the Rectangle
                    // below takes them.
                    var cropCoords = docuCommand["cropCoords"].Split(',').Select(int.Parse).ToList();

                    int maxWidth = int.Parse(gl_Obj.recordingConf["videoScreenWidth"]);
                    int maxHeight = int.Parse(gl_Obj.recordingConf["videoScreenHeight"]);

                    // Clamping uses the already clamped x and y: with a width of 1920,
                    // "-10,50,2000,300" gives x 0 and width 1920 - 0 = 1920.
                    if (cropCoords[0] < 0)
                        cropCoords[0] = 0;
                    if (cropCoords[1] < 0)
                        cropCoords[1] = 0;
                    if (cropCoords[0] + cropCoords[2] > maxWidth)
                        cropCoords[2] = maxWidth - cropCoords[0];
                    if (cropCoords[1] + cropCoords[3] > maxHeight)
                        cropCoords[3] = maxHeight - cropCoords[1];

                    // rectangle of crop
                    var rect = new Rectangle(cropCoords[0], cropCoords[1], cropCoords[2], cropCoords[3]);

                    var cmdImagePath = cmdImages + cmdAttributes["id"] + ".jpg";

                    // A step without a screenshot in cmdImages gets no row.
                    if (!File.Exists(cmdImagePath))
                        continue;

                    var img = new Bitmap(cmdImagePath);

                    // Any parse, crop or save failure in this block jumps to the empty catch, so
                    // that step is simply left out of the table.
                    var cropImage = img.Clone(rect, img.PixelFormat);

                    writeToLogFile("saving to " + pdfImages + cmdAttributes["id"] + ".jpg");

                    cropImage.Save(
                        pdfImages + cmdAttributes["id"] + ".jpg",
                        GetEncoder(ImageFormat.Jpeg),
                        encoderParams);

                    img.Dispose();
                    cropImage.Dispose();

                    GC.Collect();

                    var cmdId = cmdAttributes["id"];
                    // The time is stored in milliseconds; 12345 becomes 12.345 and is shown as
                    // "12.3".
                    var time = (float.Parse(cmdAttributes["time"]) / 1000).ToString("0.0");

                    var comment = docuCommand["comment"];

                    var typeTitle = capitalizeFirstLetter(cmdAttributes["cmd"]);
                    var typeTableData = string.Empty;

                    // Only text input shows the typed text; for other commands a Right button adds
                    // " RIGHT". The act is always appended, e.g. Click with btn Right and act down
                    // gives "Click RIGHT down".
                    if (typeTitle == "Textinput")
                        typeTableData = "<br><div class='keyText'>" + cmdAttributes["text"] + "</div>";
                    else if (cmdAttributes["btn"] == "Right")
                        typeTitle = typeTitle + " RIGHT";

                    typeTitle = typeTitle + " " + cmdAttributes["act"];
                    if (backgroundcolor == "#eeeeee")
                        backgroundcolor = "#ffffff";
                    else
                        backgroundcolor = "#eeeeee";

                    // The image takes 60% of the row; time, bold title, optional typed text and
                    // comment share the other 40%.
                    tableRows += "<tr style='background-color: " + backgroundcolor + ";'><td style='width: 60%;'><img src='" + imagesPath + "/pdfImages/" + cmdId + ".jpg' style='width: 100%;' /></td>"
                        + "<td style='width: 40%; vertical-align: top;'>" + time + " s<br><b>" + typeTitle + "</b>" + typeTableData + "<br>" + comment + "</td></tr>";
                }
                catch
                {
                }
            }

            writeToLogFile("all done");

            var htmlPath = instructionFolder + "recording.html";
            writeToLogFile("instructionfolder is " + instructionFolder);
            // The page is written in one go after the loop; with no kept steps it holds an empty
            // table.
            File.WriteAllText(htmlPath, "<html><head><meta charset='utf-8'></head><body><table style='width: 100%; border-collapse: collapse;'>" + tableRows + "</table></body></html>");

            // wkhtmltopdf from toolsDir, as ffmpeg is; 0.12.6 loads the local images only with
            // --enable-local-file-access.
            var pdfProc = new Process();
            // toolsDir is joined without a separator, so it must already end with one.
            pdfProc.StartInfo.FileName = toolsDir + @"wkhtmltopdf.exe";
            pdfProc.StartInfo.Arguments = "--enable-local-file-access \"" + htmlPath + "\" \"" + outputFile + "\"";
            pdfProc.StartInfo.UseShellExecute = false;
            pdfProc.StartInfo.CreateNoWindow = true;
            pdfProc.Start();
            // Blocks until the converter process ends, so the caller gets the path only after
            // wkhtmltopdf has finished.
            pdfProc.WaitForExit();

            return outputFile;
        }

        #endregion
    }
}
