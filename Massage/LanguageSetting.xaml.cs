using System.Globalization;
using Massage.Resx;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Massage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LanguageSetting : ContentPage, ILanguage
	{
        /// <summary>
        /// Display names shown in the list; each entry lines up by index with the culture code in
        /// netlanguages, so both arrays must keep the same order and length.
        /// </summary>
        string[] languages = new string[] { "简体中文", "English" };
        string[] netlanguages = new string[] { "zh","en" };
		public LanguageSetting()
		{
			InitializeComponent();
            LanguageList.ItemsSource = new ObservableCollection<string>(languages);
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();
            App.statusBar.SetStatusBar(Color.FromHex("679E84"));
        }

        /// <summary>
        /// Re-reads both labels from the resources, which resolve against whatever
        /// Resources.Culture is currently set.
        /// </summary>
        public void OnLanguageChanged()
        {
            Title.Text = Resx.Resources.Language_Title;
            Apply.Text = Resx.Resources.Language_Apply;
        }

        void ReturnMainPage(object sender, EventArgs e)
        {
            Navigation.PopAsync(true);
        }

        void selectLanguage(object sender, SelectedItemChangedEventArgs e)
        {
        }

		void ApplyLanguage(object sender, EventArgs e){

            string language = GetSelectNetLanguage();
            CultureInfo ci = new CultureInfo(language);
            // The culture is set before App.instance.ApplyLanguage runs, so any text refreshed
            // there comes from the newly chosen resources.
            Resx.Resources.Culture = ci;
            DependencyService.Get<ILocalize>().SetLocale(ci);
            // Stores the two-letter code, for example "zh" for the culture built from "zh".
            AppSettingData.setting.language = ci.TwoLetterISOLanguageName;
            AppSettingData.setting.languageChanged = true;
            App.instance.ApplyLanguage();
            App.instance.save();
		}

        string GetSelectNetLanguage()
        {
            // IndexOf returns -1 when nothing matching is selected, which falls through to "en".
            int index = Array.IndexOf(languages, LanguageList.currSelect);
            if (index >= 0)
            {
                return netlanguages[index];
            }
            else
            {
                return "en";
            }
        }
    }
}
