/*
 * Tracks OCR jobs by id in one shared list that a timer polls against the server. Push adds a
 * pending entry stamped with the current UTC time. Each tick collects ids still at or below
 * Processing, posts them to "ocr_bus", and swaps in the returned entries. Get only reports
 * finished jobs, and every list access locks on the list itself.
 */
using SolmeRen.Core.Entity;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace SolmeRen.Core
{
    /// <summary>
    /// 
    ///  封装客户端数据
    ///  根据服务端生成的数据格式进行对应封装
    /// 
    /// </summary>
    internal sealed class OCRBus
    {
        private WebUtils _webUtils;
        private List<OCRItem> ConvertingItems;
        private static OCRBus uniqueInstance;

        //轮询计时器
        Timer busTimer;

        //同步锁
        private static readonly object locker = new object();
        /// <summary>
        /// 单例模式私有化构造函数，外不可访问
        /// </summary>
        private OCRBus()
        {
            ConvertingItems = new List<OCRItem>();
            _webUtils = new WebUtils();
            // The configured interval is in seconds, so it is multiplied by 1000 for the timer's
            // milliseconds. Polling starts as soon as the single instance is created.
            busTimer = new Timer(BnConfig._ocrBusInterval * 1000);
            busTimer.Elapsed += Run;
            busTimer.Start();
        }

        void Run(object sender, ElapsedEventArgs e)
        {
            // Entries older than the timeout (in minutes) are no longer polled, but they stay in
            // the list until Remove drops them.
            var startTime = DateTime.UtcNow.AddMinutes(-BnConfig._ocrTimeOut);
            List<string> ids;
            lock (ConvertingItems)
                ids = ConvertingItems
                    .Where(x => x.Status <= (int)JobStatus.Processing && x.created>startTime)
                    .Select(x => x.Id)
                    .ToList();
            if(ids.Count>0)
            {
                var ret = _webUtils.DoPost<CustomJson<List<OCRItem>>>("ocr_bus", new OCRBusReq() { ids = ids });

                // Only code 1 updates the list; any other reply leaves the entries untouched, so
                // the next tick asks again.
                if (ret.code == 1)
                {
                    lock (ConvertingItems)
                    foreach (var item in ret.data)
                    {
                        // Remove takes the same lock again, which the current thread already
                        // holds, so the server's entry replaces the local one.
                        Remove(item.Id);
                        ConvertingItems.Add(item);
                    }
                }
            }
        }

        public OCRItem Get(string Id)
        {
            // Returns null while the job is pending or if the id is unknown.
            lock (ConvertingItems)
                return ConvertingItems.FirstOrDefault(x => x.Status > (int)JobStatus.Processing && x.Id == Id);
        }

        public void Push(string Id)
        {
            lock (ConvertingItems)
                ConvertingItems.Add(new OCRItem()
                {
                    Id = Id,
                    created = DateTime.UtcNow
                });
        }

        public void Remove(string Id)
        {
            lock (ConvertingItems)
                ConvertingItems.RemoveAll(x => x.Id == Id);
        }

        /// <summary>
        ///  声明构造函数(公开访问入口)
        /// </summary>
        /// <returns></returns>
        public static OCRBus GetInstance()
        {
            // The outer check skips locking once the instance exists, and the inner check stops
            // two threads from both creating it.
            if (uniqueInstance == null)
            {
                lock (locker)
                {
                    // 如果类的实例不存在则创建，否则直接返回
                    if (uniqueInstance == null)
                    {
                        uniqueInstance = new OCRBus();
                    }
                }
            }
            return uniqueInstance;
        }
    }
}
