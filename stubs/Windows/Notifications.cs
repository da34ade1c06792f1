// Stand-in for WinRT's toast notifications (Windows.UI.Notifications) and the XML DOM they take
// (Windows.Data.Xml.Dom), which exist only on Windows. The template is real XML; showing a toast
// needs the Windows notification service, so Show refuses here (the CLI only calls it on Windows).
namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode child);
    }

    public sealed class XmlNode : IXmlNode
    {
        internal XmlNode(System.Xml.XmlNode node) => Node = node;
        internal System.Xml.XmlNode Node { get; }
        public IXmlNode AppendChild(IXmlNode child) => new XmlNode(Node.AppendChild(((XmlNode)child).Node)!);
    }

    public sealed class XmlNodeList(IReadOnlyList<XmlNode> nodes)
    {
        public XmlNode this[int index] => nodes[index];
        public int Length => nodes.Count;
    }

    public sealed class XmlDocument
    {
        internal System.Xml.XmlDocument Document { get; } = new();
        public void LoadXml(string xml) => Document.LoadXml(xml);
        public string GetXml() => Document.OuterXml;
        public XmlNodeList GetElementsByTagName(string name) =>
            new([.. Document.GetElementsByTagName(name).Cast<System.Xml.XmlNode>().Select(n => new XmlNode(n))]);
        public IXmlNode CreateTextNode(string text) => new XmlNode(Document.CreateTextNode(text));
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public enum ToastTemplateType { ToastText02 }

    public sealed class ToastNotification(XmlDocument content)
    {
        public XmlDocument Content { get; } = content;
    }

    public sealed class ToastNotifier
    {
        public void Show(ToastNotification notification) =>
            throw new PlatformNotSupportedException("Toast notifications need Windows.");
    }

    public static class ToastNotificationManager
    {
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            var xml = new XmlDocument();
            xml.LoadXml("<toast><visual><binding template=\"ToastText02\"><text id=\"1\"/><text id=\"2\"/></binding></visual></toast>");
            return xml;
        }

        public static ToastNotifier CreateToastNotifier(string applicationId) => new();
    }
}
