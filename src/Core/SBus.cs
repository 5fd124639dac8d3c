/*
 * Tracks OCR jobs by Id and polls a remote service for their status on a timer. Callers register
 * an Id with Push, and the timer then sends every unfinished, unexpired Id to "s_bus" in one
 * batch. Each returned item replaces the local entry with the same Id. Get returns an entry only
 * once its status is past Processing, and Remove discards it. All access to the list goes through
 * a lock on the list itself.
 */
using SolmeRen.Core.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace SolmeRen.Core
{
    /// <summary>
    /// OCR消息总线
    /// </summary>
    internal sealed class SBus
    {
        /// <summary>
        /// 转换中文件
        /// </summary>
        private List<SItem> ConvertingItems;
        private static SBus uniqueInstance = null;
        WebUtils _webUtils;
        System.Timers.Timer busTimer;
        private static readonly object locker = new object();
        private SBus()
        {
            ConvertingItems = new List<SItem>();
            _webUtils = new WebUtils();
            // The interval setting is in seconds and is converted to milliseconds. Polling begins
            // as soon as the single instance is first built.
            busTimer = new System.Timers.Timer(BnConfig._ocrBusInterval * 1000);
            busTimer.Elapsed += new ElapsedEventHandler(Run);
            busTimer.Start();
        }
        private void Run(object sender, ElapsedEventArgs e)
        {
            //查询未超时项的状态
            var startTime=DateTime.UtcNow.AddMinutes(-BnConfig._ocrTimeOut);
            List<string> ids;
            // The Ids are copied under the lock, so the HTTP call runs without holding it.
            lock (ConvertingItems)
                ids = ConvertingItems.Where(x => x.Status <= (int)JobStatus.Processing && x.created > startTime).Select(x => x.Id).ToList();
            if (ids.Count>0)
            {
                 var resp = _webUtils.DoPost<CustomJson<List<SItem>>>("s_bus", new OCRBusReq() { ids =ids });
                if (resp.code == 1)
                {
                    // The lock is reentrant, so Remove can take it again here. Each returned item
                    // replaces every local entry with the same Id.
                    lock (ConvertingItems)
                    foreach (var item in resp.data)
                    {
                        Remove(item.Id);
                        ConvertingItems.Add(item);
                    }
                }
            }
            
        }
        /// <summary>
        /// Returns null while the job is still at or below Processing, or if the Id is unknown.
        /// </summary>
        public SItem Get(string Id)
        {
            lock (ConvertingItems)
                return ConvertingItems.FirstOrDefault(x => x.Status > (int)JobStatus.Processing && x.Id == Id);
        }
        /// <summary>
        /// The created time stamped here starts the job's timeout window.
        /// </summary>
        public void Push(string Id)
        {
            lock (ConvertingItems)
                ConvertingItems.Add(new SItem() { Id = Id,created=DateTime.UtcNow });
        }
        public void Remove(string Id)
        {
            lock (ConvertingItems)
                ConvertingItems.RemoveAll(x => x.Id == Id);
        }
        /// <summary>
        /// Double-checked locking ensures that only one instance, and so only one timer, is
        /// created.
        /// </summary>
        public static SBus GetInstance()
        {
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new SBus();
                    }
                }
            }
            return uniqueInstance;
        }
    }
}
