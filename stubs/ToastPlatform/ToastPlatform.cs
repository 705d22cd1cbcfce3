// Stand-in for Windows' toast platform (Windows.UI.Notifications and what the toolkit's Windows build adds),
// which does not exist off Windows. Show writes the toast to standard output; a process started with
// "-ToastActivated <arguments>" hands those arguments to OnActivated, as Windows does for a button click.
using System;
using System.Linq;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument
    {
        private readonly string _xml;

        public XmlDocument(string xml)
        {
            _xml = xml;
        }

        public string GetXml()
        {
            return _xml;
        }
    }
}

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
        public DateTimeOffset? ExpirationTime { get; set; }
    }
}

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public static class ToastContentBuilderExtensions
    {
        public static XmlDocument GetXml(this ToastContentBuilder builder)
        {
            return new XmlDocument(builder.GetToastContent().GetContent());
        }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; set; }
    }

    public static class ToastNotificationManagerCompat
    {
        public static ToastNotifierCompat CreateToastNotifier()
        {
            return new ToastNotifierCompat();
        }

        /// <summary>
        /// A handler is called at once when this process was started for a click: "-ToastActivated arguments".
        /// </summary>
        public static event OnActivated OnActivated
        {
            add
            {
                string[] args = Environment.GetCommandLineArgs();
                int index = Array.IndexOf(args, "-ToastActivated");
                if (index >= 0)
                {
                    value(new ToastNotificationActivatedEventArgsCompat { Argument = string.Join(" ", args.Skip(index + 1)) });
                }
            }
            remove { }
        }
    }

    public class ToastNotifierCompat
    {
        public void Show(ToastNotification toast)
        {
            string xml = toast.Content.GetXml();
            Console.WriteLine(toast.ExpirationTime.HasValue ? $"{xml} {toast.ExpirationTime:o}" : xml);
        }
    }
}
