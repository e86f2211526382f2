// Stand-in for clsOpenAI, the client of an outside AI chat service (text and XML answers from a
// hosted language model) that can't be reached here. Plain, no network: no model writes
// anything. GetAnswer gives back the text it was asked to rewrite (the part after the first
// ": "), GetXml gives back the first well-formed XML element contained in the prompt (the text
// around it, tags in prose such as "<productcode>" included, is left out), or "" when the prompt
// holds none. The model name and the other arguments are not used.
namespace elements
{
    public class clsOpenAI
    {
        public string GetAnswer(string lsPrompt, string lsModel, string lsParameter1, string lsParameter2, string lsParameter3)
        {
            if (string.IsNullOrEmpty(lsPrompt))
            {
                return "";
            }
            int liStart = lsPrompt.IndexOf(": ");
            if (liStart < 0)
            {
                return lsPrompt.Trim();
            }
            return lsPrompt.Substring(liStart + 2).Trim();
        }

        public string GetXml(string lsPrompt, string lsModel)
        {
            if (string.IsNullOrEmpty(lsPrompt))
            {
                return "";
            }
            // Each '<' is tried as the start of an element; the first one whose element reads
            // to its end tag wins.
            for (int liStart = lsPrompt.IndexOf('<'); liStart >= 0; liStart = lsPrompt.IndexOf('<', liStart + 1))
            {
                try
                {
                    System.Xml.XmlReaderSettings loSettings = new System.Xml.XmlReaderSettings { ConformanceLevel = System.Xml.ConformanceLevel.Fragment };
                    using (System.Xml.XmlReader loReader = System.Xml.XmlReader.Create(new System.IO.StringReader(lsPrompt.Substring(liStart)), loSettings))
                    {
                        if (loReader.Read() && loReader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            return loReader.ReadOuterXml();
                        }
                    }
                }
                catch (System.Xml.XmlException)
                {
                }
            }
            return "";
        }
    }
}
