/*
 * Keeps this machine's license and trial state. Activation posts the licensee, the serial and this
 * machine's MAC to the server. On success it saves the returned user info in usr.cfg under
 * appdatahome, as JSON passed through the helper's Encryption. GetUserInfo first tries that file
 * and accepts it only when it holds a token and a MAC belonging to one of this machine's adapters.
 * Otherwise it returns a user with only the MAC and a first-use date taken from db.cfg, the server
 * or today. The MAC, the folder and the helper are each cached in fields after their first use.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Net;
using System.Collections.Concurrent;

namespace SolmeRen.Core
{
    class Register
    {
        private string _mac;
        private BnHelper _helper;

        private String _appdatahome = "";
        /// <summary>
        /// Returns the physical address of the first interface that is Up and has a non-empty
        /// address, and caches it. When none qualifies the result is empty, and since the cache
        /// test is IsNullOrEmpty, the lookup is repeated on every call.
        /// </summary>
        private string GetMac()
        {
            if (!string.IsNullOrEmpty(_mac))
                return _mac;

            //get one only
            string macAddresses = string.Empty;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    macAddresses += nic.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(macAddresses))
                        break;
                }
            }
            _mac = macAddresses;
            return _mac;
        }

        //get all macs
        public List<string> GetAllMac()
        {
            List<string> list = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                string nMac = nic.GetPhysicalAddress().ToString();
                if (list.Contains(nMac) || string.IsNullOrEmpty(nMac))
                    continue;
                list.Add(nMac);
            }
            return list;
        }
        /// <summary>
        /// Built from the APPDATA environment variable. If Path.Combine throws, for example because
        /// the variable is missing, the application base directory is used instead. The folder is
        /// created if absent and the path is cached.
        /// </summary>
        public string appdatahome
        {
            get
            {
                if (string.IsNullOrEmpty(_appdatahome))
                {
                    try
                    {
                        _appdatahome = Path.Combine(Environment.GetEnvironmentVariable("appdata"), "PrireVel PDF Convert Pro");
                    }
                    catch (Exception)
                    {
                        _appdatahome = AppDomain.CurrentDomain.BaseDirectory;
                    }
                    if (!Directory.Exists(_appdatahome))
                    {
                        Directory.CreateDirectory(_appdatahome);
                    }
                }
                return _appdatahome;

            }
        }
        private BnHelper GetHelper()
        {
            if (_helper == null)
                _helper = new BnHelper();
            return _helper;
        }
        /// <summary>
        /// Overwrites usr.cfg with the whole serialized model.
        /// </summary>
        private void Save(UserInfoModel k)
        {
            string content = JsonConvert.SerializeObject(k);
            string cryc = GetHelper().Encryption(content, "");
            File.WriteAllText(Path.Combine(appdatahome, "usr.cfg"), cryc);
        }

        //get token in native 
        private bool TryGet(out UserInfoModel ui)
        {
            bool isOK = false;
            string usrFile = Path.Combine(appdatahome, "usr.cfg");
            string content = string.Empty;
            if (File.Exists(usrFile))
            {
                using (StreamReader sr = new FileInfo(usrFile).OpenText())
                {
                    string cryc = sr.ReadToEnd();
                    content = GetHelper().d(cryc, "");
                }
            }
            string perMac = GetMac();
            ui = new UserInfoModel
            {
                Mac = perMac
            };
            List<string> allMac = GetAllMac();
            try
            {
                UserInfoModel NativeUI = JsonConvert.DeserializeObject<UserInfoModel>(content);
                if (NativeUI != null && !string.IsNullOrEmpty(NativeUI.Token) && allMac.Contains(NativeUI.Mac))
                {
                    ui = NativeUI;
                    isOK = true;
                }
            }
            catch (Exception)
            {

            }
            return isOK;
        }

        /// <summary>
        /// get usr info
        /// </summary>
        /// <param name="licensedTo"></param>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public string SetLicense(string licensedTo, string serialNumber)
        {
            string retMessage = "";
            try
            {
                WebUtils wUtils = new WebUtils();
                Dictionary<string, string> ps = new Dictionary<string, string>
                {
                    { "account.licenseTo", licensedTo },
                    { "account.serialNumber", serialNumber },
                    { "account.mac", GetMac() }
                };
                ResponseModel<UserInfoModel> omodel = wUtils.DoPost<ResponseModel<UserInfoModel>>("checkLicense", ps);
                if (omodel.code != 1)
                {
                    retMessage = "Invalid Email Address or Serial Number";
                    return retMessage;
                }
                else
                {
                    UserInfoModel ui = omodel.data;
                    ui.licensedTo = licensedTo;
                    ui.serialNumber = serialNumber;
                    ui.Mac = GetMac();
                    Save(ui);
                }

            }
            catch (WebException)
            {
                retMessage = "Unable to connect to the license server, please make sure you have internet connection.";
            }
            catch (TimeoutException)
            {
                retMessage = "Connection to the license server timeout.";
            }
            catch (Exception)
            {
                retMessage = "Connection to the license server timeout";
            }
            return retMessage;
        }

        /// <summary>
        /// True only when the server answers with code 1. Any exception, including a network
        /// failure, yields false. Nothing is saved locally.
        /// </summary>
        public bool RechargeOCRCode(string token,string code)
        {
            try
            {
                WebUtils wUtils = new WebUtils();
                Dictionary<string, string> ps = new Dictionary<string, string>
                {
                    { "account.token", token },
                    { "account.serialNumber", code }
                };
                ResponseModel<string> omodel = wUtils.DoPost<ResponseModel<string>>("checkOCRLicense", ps);
                if (omodel.code != 1)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A valid usr.cfg wins. Otherwise firstUse starts as today's date, or as db.cfg's creation
        /// date when that file exists, formatted yyyy-MM-dd.
        /// </summary>
        public UserInfoModel GetUserInfo()
        {
            UserInfoModel ui;
            if(TryGet(out ui))
            {
                return ui;
            }
            
            ui = new UserInfoModel
            {
                Mac = GetMac()
            };

            string db = Path.Combine(appdatahome, "db.cfg");
            string dbContent = string.Empty;
            string firstUse = DateTime.Now.ToString("yyyy-MM-dd");
            if (File.Exists(db))
            {
                firstUse = new FileInfo(db).CreationTime.ToString("yyyy-MM-dd");
                using (StreamReader sr = new FileInfo(db).OpenText())
                {
                    string dbCryc = sr.ReadToEnd();
                    // The file text goes through the helper's d before it is parsed as tmpinfo.
                    dbContent = GetHelper().d(dbCryc, "");
                }
            }

            tmpinfo tmp = JsonConvert.DeserializeObject<tmpinfo>(dbContent);
            if (tmp != null)
            {
                string firstusedate = tmp.FirstUse;
                // Zero-padded yyyy-MM-dd strings compare in date order, so this keeps the earlier
                // of the stored date and the file's creation date. The earlier value is returned,
                // but db.cfg is not rewritten in this branch.
                if (string.Compare(firstUse, firstusedate) < 0)
                {
                    tmp.FirstUse = firstUse;
                }
            }
            else
            {
                tmp = new tmpinfo();
                WebUtils wUtils = new WebUtils();
                Dictionary<string, string> ps = new Dictionary<string, string>
                {
                    { "account.mac", ui.Mac }
                };
                try
                {
                    // With no usable db.cfg the server decides. A code other than 1 records
                    // DateTime.MinValue. Success passes the server's FirstUse through the helper's
                    // d3. A network error falls back to the local firstUse.
                    ResponseModel<tmpinfo> omodel = wUtils.DoPost<ResponseModel<tmpinfo>>("freeTrail", ps);
                    tmp.FirstUse = omodel.code != 1 ? DateTime.MinValue.ToString("yyyy-MM-dd") : GetHelper().d3(omodel.data.FirstUse);
                }
                catch (Exception)
                {
                    tmp.FirstUse = firstUse;
                }

                string content = JsonConvert.SerializeObject(tmp);
                string cryc = GetHelper().Encryption(content, "");
                // Saves the chosen date, so later calls read db.cfg instead of asking the server
                // again.
                File.WriteAllText(db, cryc);
            }
            ui.FirstRunDateTime = tmp.FirstUse;
            return ui;
        }
    }

    /// <summary>
    /// JSON shape of both db.cfg and the freeTrail response data.
    /// </summary>
    class tmpinfo
    {
        public string FirstUse
        {
            get;
            set;
        }
    }
}
