using System.Reflection;
using GarviTor.ZEB.ZEBLocate.Common;
using GarviTor.ZEB.ZEBLocate.WPF.ViewModels;

namespace GarviTor.ZEB.ZEBLocate.Analysis
{
    /// <summary>
    /// ZEB Locate Analysis's main view model: the processing tab runs the analysis, with the
    /// calibration and options the other tabs hold. The ICP settings share the options tab.
    /// </summary>
    public class ZEBLocateAnalysisMainViewModel : ZEBLocateAppsMainViewModel
    {
        public ZEBLocateAnalysisMainViewModel()
            : base(new LocateToolInfo(), ZEBLocateAnalysisApplicationInfo.ApplicationTitle)
        {
            ZebLocateICPOptionsVM = new ZEBLocateICPOptionsViewModel(MessageTitleText);
            var analyzeVM = new ZEBLocateAnalyzeViewModel(MessageTitleText, m_LicenceHandler,
                ZebLocateCalibrationVM.CurrentCalibration, ZebLocateOptionsVM.CurrentOptions, ZebLocateICPOptionsVM.CurrentOptions);
            ZebLocateControlVM = analyzeVM;

            // Leaving the options tab passes the ICP options on, as the base does for the GPS options.
            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(OptionsTabActive) && !OptionsTabActive)
                {
                    ZebLocateICPOptionsVM.CanSwitchViews();
                    analyzeVM.CurrentIcpOptions = ZebLocateICPOptionsVM.CurrentOptions;
                }
            };
        }

        public ZEBLocateICPOptionsViewModel ZebLocateICPOptionsVM { get; private set; }

        public override string ApplicationTitle => ZEBLocateAnalysisApplicationInfo.ApplicationTitle;
        public override string VersionNumber => Assembly.GetEntryAssembly().GetName().Version.ToString(3);
    }
}
