/*
 * Shows an about page whose version label displays App.Version and pops itself off the navigation
 * stack when its return handler fires.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Massage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage, ILanguage
    {
        public AboutPage()
        {
            InitializeComponent();

            Version.Text = App.Version;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        void ReturnMainPage(object sender, EventArgs e)
        {
            // Removes this page from the top of the navigation stack with animation, uncovering
            // the page beneath it.
            Navigation.PopAsync(true);
        }

        public void OnLanguageChanged()
        {
        }
    }
}
