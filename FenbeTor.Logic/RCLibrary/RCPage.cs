/*
 * Serializable record of a page name, the book and cloud it belongs to with their titles, and a
 * file path.
 */
using System;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCPage
    {
        public String name;
        public String bookId;
        public String cloudId;
        public string bookTitle;
        public string cloudName;
        public string filePath;

        public RCPage()
        {
        }
    }
}
