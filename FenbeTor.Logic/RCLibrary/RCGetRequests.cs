/*
 * Shapes for reading statistics. StatisticsGetRequest filters by date range and by book and user
 * ids, and ReadStatReport holds one user-and-book total of pages and seconds.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class StatisticsGetRequest
    {
        public string dateStart;
        public string dateEnd;
        public List<string> bookIds = new List<string>();
        public List<string> userIds = new List<string>();
    }

    [Serializable]
    public class ReadStatReport
    {
        public string userName;
        public string bookTitle;
        public int totalPagesNum;
        public int totalTimeSeconds;
    }
}
