/*
 * Turns a block of conformance-test raw text into a lazily built, statically cached list of
 * ConfTestItem objects and runs small test routines over them. The text is split into lines and
 * then into blocks at a long separator line. Empty lines and blocks of three or fewer lines are
 * dropped. Each block's header line is parsed into ids, and the rest is split at a dash rule into
 * description and execution lines before the items are numbered. TestIt picks a routine by
 * TestSelected; two of the routines feed messages to ModifyTest, which changes their description
 * and CAN data length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Convert = System.Convert;

using System.Globalization;
using System.ComponentModel;
using System.Drawing.Text;


namespace CANopentool
{
    internal partial class CANopenConformanceTest
    {

        /// <summary>
        /// Stays null until ConfTestItems first parses the raw data; after that the same list is
        /// returned on every call and is never rebuilt.
        /// </summary>
        static List<ConfTestItem> m_confTestItems = null;

        #region property ConfTestRawData alternatives 

        private static string ConfTestRawData
        {
            get
            {
                return m_confTestRawData ; 
            }
        }

        #endregion

        #region test methods

        public static void TestIt()
        {
            // Values other than 1, 2 and 3 do nothing.
            switch (TestSelected)
            {
                default:
                    break;
                case 1:
                    TestIt01();
                    break;
                case 2:
                    TestIt02();
                    break;
                case 3:
                    TestIt03() ;
                    break;
            }
        }

        private static void TestIt03()
        {
            List<ConfTestItem> confTestItems = ConfTestItems ;

            // Flattens the messages of every item; only those with HasData go on to ModifyTest.
            var messages = confTestItems.SelectMany(i => i.Messages).ToList();

            var msWithDt = messages.Where(mt => mt.HasData).ToList() ;

            foreach (var mt in msWithDt )
            {
                ModifyTest(mt);
            }
        }
        private static void TestIt02()
        {
            var confTestItems = ConfTestItems;

            var execLines = confTestItems.SelectMany(i => i.TestExecutionLines).ToList();

            // Each execution line becomes a tuple. Tuples whose fourth element is null are
            // dropped, and the rest are wrapped in new MessageTuple objects.
            var tuples = execLines.Select(l => ConfTestItem.ToMessageTuple(l)).ToList();

            var tuplesWithText = tuples.Where(mt => mt.Item4 != null).ToList();

            var msgList = tuplesWithText.Select(mt => new MessageTuple() { Tuple = mt }).ToList();

            foreach(var msg in msgList )
            {
                ModifyTest(msg);
            }
        }

        private static void TestIt01()
        {
            var confTestItems = ConfTestItems;

            var sep0 = ConfTestItem.SepLine00;
            var sep1 = ConfTestItem.SepLine01;


            // For items A and B with separator S, the result built below is
            // "\r\nS\r\nA\r\nS\r\nB\r\nS\r\n", so the separator appears before, between and after
            // all items.
            string itemSeparator = String.Format("\r\n{0}\r\n", sep0);

            string joinedItems = String.Join(itemSeparator, confTestItems.Select(i => i.ReconstruectedBase)); 

            string reconstructedFull = String.Format("{0}{1}{0}", itemSeparator, joinedItems);

        }


        private static void ModifyTest(MessageTuple mt)
        {
            mt.AttachedInfo = mt.Tuple;

            // The description is taken before the length is changed below.
            mt.Description = mt.DescriptionFromData ;
            // A length below 8 grows by one (3 becomes 4), 8 drops to 7, and a length above 8 is
            // left as it is.
            if ( mt.HasData )
            {
                if ( mt.CanDataLength < 8 )
                {
                    mt.CanDataLength = mt.CanDataLength + 1;
                }
                else if ( mt.CanDataLength == 8 )
                {
                    mt.CanDataLength = mt.CanDataLength - 1;
                }
            }

            string td = mt.Description;
        }

        #endregion test methods

        public static List<ConfTestItem> ConfTestItems
        {
            get
            {
                // The first call parses ConfTestRawData; later calls return the cached list.
                if ( m_confTestItems != null ) return m_confTestItems;

                m_confTestItems = Convert2ConfTestItems(ConfTestRawData);

                return m_confTestItems;
            }
        }

        #region from some source - some split out ?

        /// <summary>
        /// replacement for old: GetTestSequenceItems
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static List<ConfTestItem> Convert2ConfTestItems( string data )
        {
            //
            // split tot lines
            //
            var lines = GetLines(data);

            //
            // split out blocks
            //
            var listItems = SplitLines(lines, "//<<====>><<====>><<====>><<====>><<====>><<====>");

            //
            // remove empty strings
            //
            var listItemsCompres = listItems.Select(l => CompressAwayWithEmpty(l)).ToList();

            //
            // remove empty list itrems
            //
            var listItemsClean = listItemsCompres.Where(l => l.Count > 0).ToList();

            //
            // construct temp list of template
            //
            var tempItems = listItemsClean.Select(l => new ConfTestItem() { RawLines = l }).ToList();
                
            //
            // remove under represneted list items issue
            //
            var fullItems = tempItems.Where(i => i.RawLines.Count > 3).ToList();

            //
            // now run a some syntax deciphering
            //
            foreach ( var tempItem in fullItems )
            {
                // The first non-empty line of the block is the header, stored whole as Id.
                string ids = tempItem.RawLines[0];

                tempItem.Id = ids;

                var idStrList = ConfTestItem.SplitOnWhites(ids);

                // Tokens starting with "=>" are removed before the count check, so they never end
                // up in any id part.
                idStrList = idStrList.Where(s => !s.StartsWith( "=>" )).ToList();

                // For the header "5.1 ABC Some name", Id1 is "5.1", Id2 is "ABC" and Id3 is "Some
                // name". With fewer than four tokens, all three ids get the whole header.
                if ( idStrList.Count >= 4 )
                {
                    string ids1 = idStrList[0];
                    string ids2 = idStrList[1];
                    string ids3 = MergeWithSpacesAt( idStrList, 2 );

                    tempItem.Id1 = ids1;
                    tempItem.Id2 = ids2;
                    tempItem.Id3 = ids3;
                }
                else
                {
                    tempItem.Id1 = ids;
                    tempItem.Id2 = ids;
                    tempItem.Id3 = ids;

                    Console.WriteLine("BP unepected Convert2ConfTestItems()");
                }


                // The number of dash-rule segments decides what is filled in. With one segment,
                // the description and execution lines are left unset.
                var segments = SplitLines( tempItem.RawLines, "———————————————————————————");

                if ( segments.Count < 2 )
                {
                    // some can have no exec lines

                }
                else if ( segments.Count > 2 )
                {
                    // An item with more than one dash rule keeps its ids but gets no description
                    // or execution lines. It still stays in the returned list, because continue
                    // only skips the rest of this pass.
                    continue ;
                }
                else
                {
                    var seg0 = segments[0];

                    // Drops the header line. The segment lists are new lists built by SplitLines,
                    // so RawLines keeps its header.
                    seg0.RemoveAt(0) ;

                    tempItem.TestShortDescLines = seg0 ;
                    tempItem.TestShortDesc = string.Join("\r\n", seg0 );

                    var seg1 = segments[1];
                    tempItem.TestExecutionLines = seg1 ;
                }
            }


            //
            // must be consequitve
            //
            ConfTestItem.AssignNumbers(fullItems);

            string numsList = string.Join(", ", fullItems.Select(i => i.NumberStr));

            return fullItems;
        }


        private static string MergeWithSpacesAt(List<string> strList, int index)
        {
            // A null list gives max -1, so every index returns an empty string.
            int count = (strList == null) ? 0 : strList.Count;
            int max = (count - 1);

            // A negative index is clamped to 0, so the whole list is joined.
            if (index < 0)
            {
                index = 0;
            }
            if (index > max)
            {
                return string.Empty;
            }

            // With 5 tokens and index 2, max is 4 and toAdd is 3, so tokens 2, 3 and 4 are joined
            // with single spaces.
            int toAdd = 1 + (max - index);

            StringBuilder result = new StringBuilder();

            for (int i = 0; i < toAdd; i++)
            {
                int parIndex = (index + i);

                string parstr = strList[parIndex];
                
                if ( i != 0 )
                {
                    result.Append(" ");
                }
                
                result.Append( parstr);
            }

            return result.ToString();
        }

        #endregion from some source

        #region private utils

        private static List<string> CompressAwayWithEmpty(List<string> listItem)
        {
            // Only zero-length strings are removed; lines holding only spaces are kept.
            var compr = listItem.Where(l => l.Length > 0).ToList();

            if (compr.Count != listItem.Count)
            {
                // yes there were empty strings
                if (TraceAny) Console.WriteLine("BP Something happens CompressAwayWithEmpty()");

            }
            else
            {
                // no change
            }
            return compr;
        }

        /// <summary>
        /// meant for splitting at item that is all of "===..=" 
        /// split items are removed 
        /// </summary>
        /// <param name="lines"></param>
        /// <param name="lineSeparator"></param>
        /// <returns></returns>
        private static List<List<string>> SplitLines(List<string> lines, string lineSeparator)
        {
            List<List<string>> lls = new List<List<string>>();

            List<string> li = new List<string>();
            
            //
            // split into lines 
            //
            foreach (var l in lines)
            {
                // A line counts as a split if it contains the separator anywhere, not only if it
                // equals it. The separator line itself is dropped.
                int ix = l.IndexOf(lineSeparator);

                bool gotSplit = ix != -1;

                if (gotSplit)
                {
                    // A separator at the start or two separators in a row add an empty list here.
                    // Convert2ConfTestItems removes those later with its Count > 0 filter.
                    lls.Add(li);

                    li = new List<string>();
                }
                else
                {
                    li.Add(l);
                }
            }

            // The last group is always added, even when empty, so n separators give n + 1 lists.
            lls.Add(li);

            return lls;
        }

        private static List<string> GetLines(string s )
        {
            // Null, empty or whitespace-only input gives an empty list.
            if ( String.IsNullOrWhiteSpace(s) ) return new List<string>() ;

            // CRLF is turned into LF before splitting, so a lone '\r' stays inside its line.
            string replaced = s.Replace("\r\n", "\n");

            return replaced.Split(new char[] { '\n' }).ToList();
        }

        #endregion private utils

    }
}
