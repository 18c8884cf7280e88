using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Finkit.ManicTime.Client.Main.Views;

#pragma warning disable SA1300 // Element must begin with upper-case letter
#pragma warning disable SA1307 // Accessible fields must begin with upper-case letter
#pragma warning disable SA1308

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	/// <summary>
	/// AddExchangeCalendarSourceTimelineView
	/// </summary>
	public class AddExchangeCalendarSourceTimelineView : ViewControl, IComponentConnector
	{

		bool _contentLoaded;

		public AddExchangeCalendarSourceTimelineView()
		{
			this.InitializeComponent();
		}
		
		[GeneratedCode("PresentationBuildTasks", "4.8.1.0")]
		[DebuggerNonUserCode]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Uri resourceLocator = new Uri("/ClientPlugins.Timelines.ExchangeCalendar;component/wizard/addexchangecalendarsourcetimelineview.xaml", UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}
		
		[GeneratedCode("PresentationBuildTasks", "4.8.1.0")]
		[DebuggerNonUserCode]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			this._contentLoaded = true;
		}
	}
}
