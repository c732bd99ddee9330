/*
 * Collects a contact line and a feedback text and mails them through the IEmailSender dependency
 * service. Both text handlers set isSendEnable only when both fields are non-empty, and that flag
 * gates DoCommit. DoCommit clears the flag while a send is pending. onMailSend, the callback
 * handed to Send, shows the outcome, re-enables sending and schedules closeResult to fade the
 * result out.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Massage
{	
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Feedback : ILanguage
	{
		private bool isSendEnable;
		public Feedback ()
		{
			InitializeComponent ();
		}
		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			Contact.Text = string.Empty;
			Body.Text = string.Empty;
		}
		/// <summary>
		/// Refreshes every caption from the resource strings, so it needs the named controls that
		/// InitializeComponent creates.
		/// </summary>
		public void OnLanguageChanged ()
		{
			Title.Text = Resx.Resources.Feedback_Title;
			Contact_Text.Text = Resx.Resources.Feedback_Contact;
			Contact_PlaceHolder.Text = Resx.Resources.Feedback_ContactPlaceHolder;
			Body_Text.Text = Resx.Resources.Feedback_Info;
			Commit.Text = Resx.Resources.Feedback_Send;
			Body_PlaceHolder.Text = Resx.Resources.Feedback_FeedbackPlaceHolder;
			SendActivityLabel.Text = Resx.Resources.Feedback_Send;
		}
		private void ReturnMainPage(object sender,EventArgs e){
			Navigation.PopAsync (true);
		}
		/// <summary>
		/// The success flag picks which icon, Success or Fail, fades in beside the Result text;
		/// sending is then re-enabled without rechecking the fields.
		/// </summary>
		private void onMailSend(bool success){
			if (success) {
				Success.IsVisible = true;
				Result.IsVisible = true;
				Result.Text = Resx.Resources.Feedback_Success;
				Success.FadeTo (1, 250);
				Result.FadeTo (1, 250);
			} else {
				Fail.IsVisible = true;
				Result.IsVisible = true;
				Result.Text = Resx.Resources.Feedback_Fail;
				Fail.FadeTo (1, 250);
				Result.FadeTo (1, 250);
			}
			isSendEnable = true;
			Commit.BackgroundColor = isSendEnable ? Color.FromHex("f8ac48") : Color.Gray;
			SendActivity.IsVisible = false;

			Schedule.Start (closeResult, null,2, 1);
		}

		/// <summary>
		/// Fades out both icons so it need not know which one onMailSend showed.
		/// </summary>
		private bool closeResult(Object d){
			
			Success.FadeTo (0, 250);
			Fail.FadeTo (0, 250);
			Result.FadeTo (0, 250);

			return false;
		}
		/// <summary>
		/// Does nothing while a send is pending or either field is empty.
		/// </summary>
		public void DoCommit(object sender, EventArgs e){
			if (!isSendEnable) {
				return;
			}
			string username = "SMTP_USERNAME";
			string password = "SMTP_PASSWORD";
			var FromAddress = username + "@qq.com";
			var ToAddress = "feedback@support.example";
			var Subject = "feedback --" + DateTime.Now.ToString();
			var Body = "Contact:\n\n" + Contact.Text + "\n\n\nFeedback:\n\n"+ this.Body.Text;
			DependencyService.Get<IEmailSender> ().Send(username, 
				password, 
				"smtp.qq.com", 
				587, 
				Subject, 
				Body, 
				FromAddress, 
				ToAddress,
				onMailSend);

			// Cleared right after Send is called, so a second tap cannot send again until
			// onMailSend sets it back.
			isSendEnable = false;
			Commit.BackgroundColor = isSendEnable ? Color.FromHex("f8ac48") : Color.Gray;
			SendActivity.IsVisible = true;
		}
		private void Body_TextChanged(object sender, TextChangedEventArgs e)
		{
			Body_PlaceHolder.IsVisible = Body.Text.Length == 0;
			// Both fields must be non-empty; for example, body "Hi" with an empty contact leaves
			// Commit gray and disabled.
			isSendEnable = Body.Text.Length != 0 && Contact.Text.Length != 0;
			Commit.BackgroundColor = isSendEnable ? Color.FromHex("f8ac48") : Color.Gray;
			Commit.TextColor = Color.White;
		}
		private void Contact_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.Contact_PlaceHolder.IsVisible = this.Contact.Text.Length == 0;
			isSendEnable = Body.Text.Length != 0 && Contact.Text.Length != 0;
			Commit.BackgroundColor = isSendEnable ? Color.FromHex("f8ac48") : Color.Gray;
			Commit.TextColor = Color.White;
		}
	}
}
