using System.Reflection;
using GarviTor.ZEB.GPSIntegration;
using GarviTor.ZEB.ZEBLocate.Common;
using GarviTor.ZEB.ZEBLocate.WPF.ViewModels;

namespace GarviTor.ZEB.ZEBLocate
{
    /// <summary>
    /// ZEB Locate's main view model: the processing tab integrates GPS without a gyro, using the
    /// calibration and options the other tabs hold.
    /// </summary>
    public class ZEBLocateMainViewModel : ZEBLocateAppsMainViewModel
    {
        public ZEBLocateMainViewModel()
            : base(new LocateToolInfo(), ZEBLocateApplicationInfo.ApplicationTitle)
        {
            ZebLocateControlVM = new ZEBLocateControlViewModel(MessageTitleText, m_LicenceHandler,
                ZebLocateCalibrationVM.CurrentCalibration, ZebLocateOptionsVM.CurrentOptions, new GPSNoGyro());
        }

        public override string ApplicationTitle => ZEBLocateApplicationInfo.ApplicationTitle;
        public override string VersionNumber => Assembly.GetEntryAssembly().GetName().Version.ToString(3);
    }
}
