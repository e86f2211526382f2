// Stand-in for clsOpenAI, the client of an outside AI chat service (text and XML answers from a
// hosted language model) that can't be reached here. Plain, no network: no model writes
// anything. GetAnswer gives back the text it was asked to rewrite (the part after the first
// ": "), GetXml gives back the XML document contained in the prompt (from its first '<' to its
// last '>'), or "" when the prompt holds none. The model name and the other arguments are not
// used.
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
            int liStart = lsPrompt.IndexOf('<');
            int liEnd = lsPrompt.LastIndexOf('>');
            if (liStart < 0 || liEnd < liStart)
            {
                return "";
            }
            return lsPrompt.Substring(liStart, liEnd - liStart + 1);
        }
    }
}
