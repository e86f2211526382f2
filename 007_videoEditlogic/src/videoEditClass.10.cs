/*
 * Turns recorded edit commands into a crop rectangle and moves name/value records to and from XML,
 * with small helpers for codec lookup and timing output. The crop code reads the screen size from
 * the shared gl_Obj, whose recordingConf entry must be set before it runs. Record lists go out as
 * one XML document and are searched by key and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Dynamic;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace videoEdit.logic
{
    public partial class VideoEditClass
    {
        /// <summary>
        /// Shared dynamic state; recordingConf is read here as a string-keyed lookup of numeric
        /// strings.
        /// </summary>
        dynamic gl_Obj = new ExpandoObject();

        /// <summary>
        /// Returns "x,y,width,height": a box around the given points (each padded by 50) and any
        /// winCoords "x,y,w,h" window, plus a 10 margin, grown to at least 320x240 and clipped to
        /// the screen.
        /// </summary>
        String getCmdCropRectangle(NameValueCollection cmd)
        {
            List<int> xx = new List<int>();
            List<int> yy = new List<int>();
            
            int deltax = 50;
            int deltay = 50;

            if (cmd["x"] != null) { xx.Add( Int32.Parse(cmd["x"]) - deltax ); xx.Add( Int32.Parse(cmd["x"]) + deltax ); }
            if (cmd["xEnd"] != null) { xx.Add( Int32.Parse(cmd["xEnd"]) - deltax ); xx.Add( Int32.Parse(cmd["xEnd"]) + deltax ); }

            if (cmd["y"] != null) { yy.Add( Int32.Parse(cmd["y"]) - deltay ); yy.Add( Int32.Parse(cmd["y"]) + deltay ); }
            if (cmd["yEnd"] != null) { yy.Add( Int32.Parse(cmd["yEnd"]) - deltay ); yy.Add( Int32.Parse(cmd["yEnd"]) + deltay ); }
            
            if (cmd["winCoords"]!=null)
            {
                String[] s = cmd["winCoords"].Split(',');
                xx.Add( Int32.Parse(s[0]) );
                xx.Add( Int32.Parse(s[0]) + Int32.Parse(s[2]) );
                yy.Add( Int32.Parse(s[1]) );
                yy.Add( Int32.Parse(s[1]) + Int32.Parse(s[3]) );
            }
            
            // Throws if no x coordinate and no winCoords was given, since Max on an empty list
            // fails.
            int x2 = xx.Max() + 10;
            int x1 = xx.Min() - 10;
            int y2 = yy.Max() + 10;
            int y1 = yy.Min() - 10;

            // Example: x=100 gives 50 and 150, so x1=40 and x2=160; xd=120, so each side grows by
            // 100 to -60 and 260, then x1 clamps to 0, giving width 260. Odd shortfalls lose one
            // pixel to integer division.
            int xd = x2 - x1;
            if (xd<320)
            {
                x1 -= (320 - xd) / 2;
                x2 += (320 - xd) / 2;
            }

            int yd = y2 - y1;
            if (yd < 240)
            {
                y1 -= (240 - yd) / 2;
                y2 += (240 - yd) / 2;
            }

            int videoScreenWidth = Int32.Parse( gl_Obj.recordingConf["videoScreenWidth"] );
            int videoScreenHeight = Int32.Parse( gl_Obj.recordingConf["videoScreenHeight"] );

            // Clamping runs after the minimum-size step, so a box near an edge can end up smaller
            // than 320x240.
            if (x1 < 0) x1 = 0;
            if (x2 > videoScreenWidth) x2 = videoScreenWidth;

            if (y1 < 0) y1 = 0;
            if (y2 > videoScreenHeight) y2 = videoScreenHeight;

            return x1 + "," + y1 + "," + (x2 - x1) + "," + (y2 - y1);
        }

        /// <summary>
        /// Child element names become keys; a repeated name keeps the last value.
        /// </summary>
        NameValueCollection xmlNode2nameValueCollection(XmlNode node)
        {
            NameValueCollection res = new NameValueCollection();
            foreach (XmlNode n in node.ChildNodes)
            {
                // Empty text is replaced by a space in the source node itself, not only in the
                // result.
                if (n.InnerText == "") n.InnerText = " ";
                res[n.Name] = n.InnerText;
            }
            return res;
        }

        XmlNode nameValueCollection2xmlNode(NameValueCollection col,String nodeName)
        {
            String sDoc = "<foo><id>gogo</id></foo>";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sDoc);
            return doc.SelectSingleNode("foo");
        }

        /// <summary>
        /// An empty list gives an empty NewDataSet root; LoadXml throws if a key is not a valid
        /// element name.
        /// </summary>
        XmlDocument nameValueCollectionList2xmlDocument(List<NameValueCollection> list,String nodeName)
        {
            String sDoc = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"+"<NewDataSet>";
            foreach (NameValueCollection nd in list)
            {
                sDoc += "<" + nodeName + ">";
                foreach(String k in nd.AllKeys)
                {
                    sDoc += "<" + k + ">" + nd[k] + "</" + k + ">";
                }
                sDoc += "</" + nodeName + ">";
            }
            sDoc += "</NewDataSet>";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sDoc);
            return doc;
        }

        /// <summary>
        /// Returns the first match; when none matches it returns a new empty collection rather than
        /// null. A null val matches any record lacking the key.
        /// </summary>
        NameValueCollection collectionFromList(List<NameValueCollection> list,string key,string val)
        {
            foreach (NameValueCollection nd in list)
            {
                if (nd[key] == val) return nd;
            }
            return new NameValueCollection();
        }

        /// <summary>
        /// Returns null when no codec's FormatID equals the format's Guid.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

            foreach (ImageCodecInfo codec in codecs)
            {
              if (codec.FormatID == format.Guid)
              {
                 return codec;
              }
            }
            return null;
        }

        /// <summary>
        /// Prints milliseconds since the previous call, then the total, and stores the total in
        /// lastStopwatch for the next call.
        /// </summary>
        static void printStopwatch(Stopwatch sw,String txt)
        {
            Console.WriteLine(txt + ":" + (sw.ElapsedMilliseconds - lastStopwatch).ToString() + "/" + sw.ElapsedMilliseconds.ToString());
            lastStopwatch = sw.ElapsedMilliseconds;
        }
    }
    
}
