/*
 * Base for window chrome view models: subclasses supply the title, icon and minimize settings,
 * while the version label is read once from the executing assembly.
 */
using System.Reflection;
using System.Windows;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
	public abstract class WindowTemplateViewModel : NotifyableBase
	{
		private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();


		public abstract string TitleText { get; }

		public abstract Visibility TitleVisibility { get; }

		public abstract Visibility IconVisibility { get; }

		/// <summary>
		/// The version is shown only when the title is not visible, so the two are never visible
		/// together.
		/// </summary>
		public Visibility VersionVisibility => TitleVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

		public string VersionLabel => Version;

		public abstract Visibility MinimizeVisibility { get; }

	}
}
