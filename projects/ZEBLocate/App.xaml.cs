namespace GarviTor.ZEB.ZEBLocate
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public App()
            : base(new ZEBLocateAppInfo())
        {
        }
    }
}
