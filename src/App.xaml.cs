using System.Security.Principal;
using System.Windows;
using Galtevik.Model;
using MvvmFoundation.Wpf;
using WPFLocalizeExtension.Engine;

namespace Galtevik
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created with the class, so it exists before any view model registers with it.
        /// </summary>
        public static Messenger Messenger { get; } = new Messenger();

        public static bool IsUserAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Runs before the main window is created from StartupUri.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // The report adds its images from files, which MigraDocCore reads through this source.
            MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.ImageSourceImpl = new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();

            // The stored language, switched as the settings window switches it.
            LocalizeDictionary.Instance.Culture = Settings.Language;

            PositivityIndexDecorator.Change(Settings.DisplayValueType);

            base.OnStartup(e);
        }
    }
}
