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
            ZebLocateControlVM = new ZEBLocateAnalyzeViewModel(MessageTitleText, m_LicenceHandler,
                ZebLocateCalibrationVM.CurrentCalibration, ZebLocateOptionsVM.CurrentOptions, ZebLocateICPOptionsVM.CurrentOptions);
        }

        public ZEBLocateICPOptionsViewModel ZebLocateICPOptionsVM { get; private set; }

        public override string ApplicationTitle => ZEBLocateAnalysisApplicationInfo.ApplicationTitle;
        public override string VersionNumber => Assembly.GetEntryAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// The ICP options share the options tab: unsaved ICP edits that the user keeps hold the tab,
        /// as the GPS options' do, and otherwise the ICP options are passed on with them.
        /// </summary>
        protected override bool CanSwitchFromOptionsTab()
        {
            if (OptionsTabActive)
            {
                if (ZebLocateICPOptionsVM.CanSwitchViews())
                {
                    ((ZEBLocateAnalyzeViewModel)ZebLocateControlVM).CurrentIcpOptions = ZebLocateICPOptionsVM.CurrentOptions;
                }
                else
                {
                    return false;
                }
            }
            return base.CanSwitchFromOptionsTab();
        }
    }
}
