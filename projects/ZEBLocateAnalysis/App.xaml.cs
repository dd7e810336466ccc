namespace GarviTor.ZEB.ZEBLocate.Analysis
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public App()
            : base(new ZEBLocateAnalysisAppInfo())
        {
        }
    }
}
