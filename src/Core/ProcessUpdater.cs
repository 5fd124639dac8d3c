using System;
using System.Collections.Generic;
using System.Linq;

namespace SolmeRen.Core
{
    internal delegate void ProcessUpdatedEventHandler(object sender, double percentage, Exception ex);

    internal delegate void PopMessageEventHandler(object sender, string message);

    /// <summary>
    /// Progress of one job, from 0 to 100, or -1 on an error, and the page selection rules that
    /// every converter shares.
    /// </summary>
    internal class ProcessUpdater
    {
        public event ProcessUpdatedEventHandler ProcessUpdatedEvent;

        public event PopMessageEventHandler PopMessageEvent;

        protected double Percentage;

        /// <summary>
        /// With popMessage, an error's message is also passed to PopMessageEvent.
        /// </summary>
        protected void OnProcessUpdatedEvent(double percentage, Exception ex, bool popMessage = true)
        {
            Percentage = percentage;
            ProcessUpdatedEvent?.Invoke(this, percentage, ex);
            if (popMessage && ex != null)
            {
                OnPopMessageEvent(this, ex.Message);
            }
        }

        /// <summary>
        /// Passes on a message raised by a job that this one runs.
        /// </summary>
        protected void OnPopMessageEvent(object sender, string message)
        {
            PopMessageEvent?.Invoke(this, message);
        }

        /// <summary>
        /// Moves progress on by step; it stays below 100 until the job says it is done.
        /// </summary>
        protected void AddStep(double step)
        {
            OnProcessUpdatedEvent(Math.Min(Percentage + step, 99), null, false);
        }

        /// <summary>
        /// The share of the whole bar that each of count parts gets, when they fill ratio of it.
        /// </summary>
        protected double GetStepPercentage(int count, double ratio)
        {
            return count > 0 ? 100.0 * ratio / count : 0;
        }

        /// <summary>
        /// 1-based page numbers that a range such as "1,3,5-7" names, in its order and without
        /// repeats. An empty range names every page; parts outside 1..pageCount are dropped. A trial
        /// user gets only the first BnConfig.GetFreePages() of them.
        /// </summary>
        protected List<int> GetSelectedPageNumbers(string pageRange, int pageCount, bool isUser)
        {
            var pages = new List<int>();
            if (string.IsNullOrWhiteSpace(pageRange))
            {
                pages.AddRange(Enumerable.Range(1, Math.Max(pageCount, 0)));
            }
            else
            {
                foreach (var part in pageRange.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var ends = part.Split('-');
                    int from, to;
                    if (ends.Length > 2 || !int.TryParse(ends[0], out from))
                    {
                        continue;
                    }
                    if (ends.Length == 1)
                    {
                        to = from;
                    }
                    else if (!int.TryParse(ends[1], out to))
                    {
                        continue;
                    }
                    for (var p = Math.Max(from, 1); p <= Math.Min(to, pageCount); p++)
                    {
                        if (!pages.Contains(p))
                        {
                            pages.Add(p);
                        }
                    }
                }
            }
            return isUser ? pages : pages.Take(new BnConfig().GetFreePages()).ToList();
        }

        /// <summary>
        /// The pages that GetSelectedPageNumbers leaves out, in page order.
        /// </summary>
        protected List<int> GetUnSelectedPageNumbers(string pageRange, int pageCount, bool isUser)
        {
            var selected = GetSelectedPageNumbers(pageRange, pageCount, isUser);
            return Enumerable.Range(1, Math.Max(pageCount, 0)).Where(p => !selected.Contains(p)).ToList();
        }

        /// <summary>
        /// The pages of the PDF at inputFile that a trial user may convert from pageRange, as a
        /// range such as "1,2,3".
        /// </summary>
        protected string GetSelectedPageNumberRangeForFreeUser(string pageRange, string inputFile)
        {
            using (var pdf = new Aspose.Pdf.Document(inputFile))
            {
                return string.Join(",", GetSelectedPageNumbers(pageRange, pdf.Pages.Count, false));
            }
        }
    }
}
