/*
 * Shows a Windows toast built from the given lines, with the first template text taken from the
 * first line and the logo image taken from the entry assembly's folder. Clicking the toast raises
 * OnActivated. A missing argument or an ambiguous attribute match while showing is logged and not
 * rethrown.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.IO;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using NLog;

namespace SetupTool.Notifications
{
    public class SetupToolToastNotification
    {
        private readonly string[] _lines;

        public event EventHandler OnActivated;

        public SetupToolToastNotification(string[] lines)
        {
            _lines = lines;
        }
        public void ShowNotification()
        {
            try
            {
                // The assembly title becomes the application id passed to CreateToastNotifier.
                var applicationName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
                var toast = BuildWinToastNotitication();
                // The handler is attached before Show, so a click on the toast raises OnActivated.
                toast.Activated += ToastActivated;
                
                ToastNotificationManager.CreateToastNotifier(applicationName).Show(toast);
            }
            catch (ArgumentNullException ex)
            {
                logger.Error(ex);
                
            }
            catch (AmbiguousMatchException ex)
            {
                logger.Error(ex);
            }
        }

        private void ToastActivated(ToastNotification sender, object e)
        {
            // The sender is this notification object, not the toast, and the event args are null.
            OnActivated?.Invoke(this, null);
        }

        private ToastNotification BuildWinToastNotitication()
        {
            // The image path is a file URI that points to Resources/logo_notification.png in the
            // entry assembly's folder.
            string imagePath = 
                $"file:///{Path.GetDirectoryName(Assembly.GetEntryAssembly().Location)}/Resources/logo_notification.png";
            ToastTemplateType template;
            // The count is capped at three: 2 lines pick ImageAndText02, 3 or more pick
            // ImageAndText04 (three texts), and 0 or 1 pick ImageAndText01.
            int linesCount = _lines.Length;
            if (linesCount > 3) linesCount = 3;
            switch (linesCount)
            {
                case 2:
                    template = ToastTemplateType.ToastImageAndText02;
                    break;
                case 3:
                    template = ToastTemplateType.ToastImageAndText04;
                    break;
                case 4:
                    template = ToastTemplateType.ToastImageAndText04;
                    break;
                default:
                    template = ToastTemplateType.ToastImageAndText01;
                    break;
            }
            
            var toastXml = ToastNotificationManager.GetTemplateContent(template);
            
            var textElements = toastXml.GetElementsByTagName("text");
            for (int i = 0; i < textElements.Length; i++)
            {
                textElements[i].AppendChild(toastXml.CreateTextNode(_lines[i]));
            }
            
            var imgElements = toastXml.GetElementsByTagName("image");
            if (imgElements.Count > 0)
            {
                // Only the first image element gets the logo path.
                imgElements[0].Attributes.GetNamedItem("src").NodeValue = imagePath;
            }

            var toast = new ToastNotification(toastXml);
            return toast;
        }
        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
