/*
 * Process-wide settings kept in static fields with built-in defaults and overwritten by SetBCL
 * from a BnAppVersion. Most numeric values replace the defaults only when they are positive or
 * nonzero, so a 0 keeps the default. Others, such as the license text, the flags,
 * DefaultConvertMode and the version, are copied as they come. The instance getters read the
 * shared statics, so every instance sees values set through any other instance.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Net.NetworkInformation;
using SolmeRen.ViewModel;

namespace SolmeRen.Core
{
    internal sealed class BnConfig
{
    private static string _bcl = "";

    private static int _upbclflag;

    private static int _freepages = 5;
    private static int _DefaultConvertMode = 1;
    private static string _currentversion = "v0";
    private static bool _epubforceBCL = false;
    public static int _ocrBusInterval = 3;
    public static int _ocrTimeOut = 30;
    public static int _ocrMode = 1;
    public static int _freeOCRPages = 5;

    public static int MaxThread { get => _maxThread; }

    public bool EpubForceBCL
    {
        get
        {
            return _epubforceBCL;
        }
    }

    public static int _logFileFlag = 0;

    private string defaultAsposeLS()
    {
        string ls = "ASPOSE_LICENSE_PLACEHOLDER";
        return (ls);
    }

    private string defaultBCLLS()
    {
        return "BCL_LICENSE_PLACEHOLDER";
    }

    public string GetAsposeLicense()
    {
        return defaultAsposeLS();
    }

    public static List<string> ocrfuntions = new List<string> { "1-01", "1-02" };

    /// <summary>
    /// AsposeFile.IsScannedPdf reads these four values and SetBCL can replace them; _scanners is a
    /// comma-separated list of regex patterns.
    /// </summary>
    public static int _scannedSmp = 10; // sample pages
    public static int _scanned1 = 300;//                the average shouldl greater than
    public static int _scanned2 = 300;//                     scan by correct method, result should be under
    public static string _scanners = "canon";

    /// <summary>
    /// freeUserPolicy 1 forces _noWMFlag to true whatever v.noWMFlag holds. ocrMode, batchSize and
    /// maxThread use != 0, so negative values are accepted too.
    /// </summary>
    public void SetBCL(BnAppVersion v, string currentversion)
    {
        _bcl = v.bcl;
        _upbclflag = v.upbclflag;
        _logFileFlag = v.logFileFlag;
        _noWMFlag = v.noWMFlag;
        _freeUserPolicy = v.freeUserPolicy;
        if (_freeUserPolicy == 1)
        {
            _noWMFlag = true;
        }

        if (v.scannedSmp > 0)
        {
            _scannedSmp = v.scannedSmp;
        }
        if (v.scanned1 > 0)
        {
            _scanned1 = v.scanned1;
        }
        if (v.scanned2 > 0)
        {
            _scanned2 = v.scanned2;
        }

        if (!string.IsNullOrEmpty(v.scanners))
        {
            _scanners = v.scanners;
        }
        if (v.freepages > 0)
        {
            _freepages = v.freepages;
        }
        if (v.freeOCRPages > 0)
        {
            _freeOCRPages = v.freeOCRPages;
        }
        _DefaultConvertMode = v.DefaultConvertMode;
        _currentversion = currentversion;
        _epubforceBCL = v.EpubForceBCL;

        if (v.ocrBus > 0)
        {
            _ocrBusInterval = v.ocrBus;
        }
        if (v.ocrTimeOut > 0)
        {
            _ocrTimeOut = v.ocrTimeOut;
        }
        if (v.ocrMode != 0)
        {
            _ocrMode = v.ocrMode;
        }

        if (v.batchSize != 0)
        {
            _batchSize = v.batchSize;
        }
        if (v.maxThread != 0)
        {
            _maxThread = v.maxThread;
        }

        // A positive maxThread in the app settings overrides the value just taken from v, because
        // it is applied afterwards.
        var m = ConfigurationManager.AppSettings["maxThread"];
        int configMaxThread = 0;
        if (int.TryParse(m, out configMaxThread) && configMaxThread > 0)
        {
            _maxThread = configMaxThread;
        }
        if (v.enableSFExcel)
        {
            _enableSFExcel = true;
        }

        // The download timeout can only be raised: v.downloadTimeout 100000 keeps 200000, while
        // 300000 replaces it.
        if (v.downloadTimeout > _downloadTimeout)
        {
            _downloadTimeout = v.downloadTimeout;
        }
    }
    #region GetBCLs

    public string GetCurrentversion()
    {
        return _currentversion;
    }

    public int GetDefaultConvertMode()
    {
        return _DefaultConvertMode;
    }

    public int GetFreePages()
    {
        return _freepages;
    }

    /// <summary>
    /// Falls back to the built-in value when no license text was set, or when SetBCL stored a null
    /// or empty one.
    /// </summary>
    public string GetBCLLicense()
    {
        if (string.IsNullOrEmpty(_bcl))
        {
            return defaultBCLLS();
        }

        return _bcl;
    }

    public static bool _noWMFlag = false;
    public static int _freeUserPolicy = 0;

    public static int _downloadTimeout = 200000;

    public int GetDefaultBatchSize()
    {
        return _batchSize;
    }

    private static int _batchSize = 100;
    private static int _maxThread = 3;
    public static bool _enableSFExcel = false;

    #endregion

    public int GetUpBCLFlag()
    {
        return _upbclflag;
    }
}
}
