namespace GarviTor.Licensing
{
    public static class AppLicensingProperties
    {

        public static string ReleaseDate
        {
            get
            {
                return "";
            }
        }
    }

}
