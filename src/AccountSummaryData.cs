/*
 * Builds one HTML table row of totals for a chosen aggregate type, split across six calendar
 * windows that are fixed when the object is created. The constructor takes the current UTC time,
 * converts it with Util to local time and derives the windows from that day. GetDataRow fetches
 * per-date values from AggregateData and adds each value to every window containing its date, so
 * overlapping windows share values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PokerGameServer
{
    public class TimeFrame 
    {
        public DateTime From;
        public DateTime To;

        /// <summary>
        /// From is compared with the full timestamp but To only with its date part, so any time on
        /// the To day counts; a window with From and To at the same midnight covers that whole day.
        /// </summary>
        public bool InRage(DateTime date)
        {
            return date >= From && date.Date <= To;
        }

    }
    public class AccountSummaryData 
    {
        /// <summary>
        /// The order is today, yesterday, last seven days, month to date, previous month and year
        /// to date, and it sets the column order of every row.
        /// </summary>
        readonly List<TimeFrame> _timeFrames = new List<TimeFrame>();

        private readonly List<HashSet<int>> _nbPlayers;
        private readonly Currency _currency;
        private readonly int _pointOfView;

        public AccountSummaryData(Currency currency, int pointOfView)
        {
            _currency = currency;
            _pointOfView = pointOfView;
            var today = DateTime.UtcNow;
            today = Util.DateTimeToLocalTime(today);
            today = today.Date;
            _timeFrames.Add(new TimeFrame { From = today, To = today  });
            _timeFrames.Add(new TimeFrame { From = today.AddDays(-1), To = today.AddDays(-1)   });
            _timeFrames.Add(new TimeFrame { From = today.AddDays(-6), To = today  });
            // Going back today.Day - 1 days lands on the first of the month: on the 15th, 14 days
            // back gives the 1st.
            _timeFrames.Add(new TimeFrame { From = today.AddDays(-(today.Day - 1)), To = today });
            DateTime lastMonth = today.AddDays(-(today.Day -1)).AddMonths(-1);
            // Runs from the first of the previous month to the day before this month's first, so
            // it ends on that month's last day whatever its length.
            _timeFrames.Add(new TimeFrame { From = lastMonth, To = lastMonth.AddMonths(1).AddDays(-1) });
            _timeFrames.Add(new TimeFrame { From = today.AddDays(-(today.DayOfYear - 1)), To = today });

            _nbPlayers = new List<HashSet<int>>(_timeFrames.Count);
            for (int i = 0; i < _timeFrames.Count; i++)
            {
                _nbPlayers.Add(new HashSet<int>());
            }
        }

        public string GetDataRow(AggregateType type)
        {
            var row = new StringBuilder("<tr><td class=NoNumber>");
            row.AppendFormat("{0}</td>", AggregateData.GetLink(type));

            long[] columns = new long[_timeFrames.Count];

            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            
            var byDate = AggregateData.GetByDate(type, _pointOfView, _currency);

            foreach (var date in byDate.Keys)
            {
                for (int j = 0; j < _timeFrames.Count; j++)
                {
                    if (_timeFrames[j].InRage(date))
                        columns[j] += byDate[date];
                }
            }

            foreach (var column in columns)
            {
                // Type names ending in Nb, in any case, print as whole counts with group
                // separators; all others go through the currency formatter.
                if (type.ToString().EndsWith("Nb", StringComparison.CurrentCultureIgnoreCase))
                    row.AppendFormat("<td>{0:n0}</td>", column);
                else
                    row.AppendFormat("<td>{0}</td>", Formatting.FormatNumberWithUnit(column, _currency));
            }
            row.Append("</tr>");
            return row.ToString();
        }

    }
}
