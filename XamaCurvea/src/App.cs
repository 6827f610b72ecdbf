/*
 * Creates the application with a new MainPage as its main page.
 */
using Xamarin.Forms;

namespace XamaCurvea
{
    public class App : Application
    {
        public App()
        {
            MainPage = new MainPage();
        }
    }
}
