// Stand-in for AvalonDock's XmlLayoutSerializer: writes the layout tree as XML (element = type, attribute = simple
// property) and reads it back, asking LayoutSerializationCallback for each anchorable's content.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization
{
    public class LayoutSerializationCallbackEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Content starts out null here, whereas AvalonDock fills it with the content that the
        /// anchorable with the same ContentId had before the load, and also raises the callback for
        /// documents.
        /// </summary>
        public LayoutSerializationCallbackEventArgs(LayoutAnchorable model)
        {
            Model = model;
        }

        public LayoutAnchorable Model { get; }
        public object Content { get; set; }
    }

    public class XmlLayoutSerializer
    {
        private readonly DockingManager manager;

        public XmlLayoutSerializer(DockingManager manager)
        {
            this.manager = manager;
        }

        public event EventHandler<LayoutSerializationCallbackEventArgs> LayoutSerializationCallback;

        public void Serialize(Stream stream)
        {
            LayoutRoot root = manager.Layout;
            new XDocument(Write(root, root.Descendents().ToList())).Save(stream);
        }

        public void Deserialize(Stream stream)
        {
            var previous = new Dictionary<LayoutAnchorable, int>();
            var root = (LayoutRoot)Read(XElement.Load(stream), previous);
            List<LayoutElement> all = root.Descendents().ToList();
            foreach (KeyValuePair<LayoutAnchorable, int> entry in previous)
            {
                entry.Key.PreviousContainer = all[entry.Value] as LayoutAnchorablePane;
            }
            foreach (LayoutAnchorable anchorable in all.OfType<LayoutAnchorable>())
            {
                var args = new LayoutSerializationCallbackEventArgs(anchorable);
                LayoutSerializationCallback?.Invoke(this, args);
                if (args.Cancel)
                {
                    anchorable.Parent.RemoveChild(anchorable);
                }
                else
                {
                    anchorable.Content = args.Content;
                }
            }
            root.CollectGarbage();
            manager.Layout = root;
        }

        private static bool IsSimple(PropertyInfo property)
        {
            return property != null && property.SetMethod != null
                && (property.PropertyType.IsValueType || property.PropertyType == typeof(string));
        }

        private static XElement Write(LayoutElement element, List<LayoutElement> all)
        {
            var xml = new XElement(element.GetType().Name);
            foreach (PropertyInfo property in element.GetType().GetProperties().Where(IsSimple))
            {
                object value = property.GetValue(element);
                if (value != null)
                {
                    xml.SetAttributeValue(property.Name, TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(value));
                }
            }
            if (element is LayoutAnchorable anchorable && all.Contains(anchorable.PreviousContainer))
            {
                xml.SetAttributeValue("PreviousContainer", all.IndexOf(anchorable.PreviousContainer));
                xml.SetAttributeValue("PreviousIndex", anchorable.PreviousIndex);
            }
            if (element is LayoutGroup group)
            {
                foreach (LayoutElement child in group.Items)
                {
                    xml.Add(Write(child, all));
                }
            }
            return xml;
        }

        private static LayoutElement Read(XElement xml, Dictionary<LayoutAnchorable, int> previous)
        {
            // Each element name must be a layout class in the namespace of LayoutElement, so a
            // file written by AvalonDock itself, whose LayoutRoot holds property elements such as
            // RootPanel, fails here with InvalidDataException.
            Type type = typeof(LayoutElement).Assembly.GetType(typeof(LayoutElement).Namespace + "." + xml.Name.LocalName);
            if (type == null || type.IsAbstract || !typeof(LayoutElement).IsAssignableFrom(type))
            {
                throw new InvalidDataException("Unknown layout element: " + xml.Name);
            }
            var element = (LayoutElement)Activator.CreateInstance(type);
            foreach (XAttribute attribute in xml.Attributes())
            {
                PropertyInfo property = type.GetProperty(attribute.Name.LocalName);
                if (IsSimple(property))
                {
                    property.SetValue(element, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(attribute.Value));
                }
            }
            if (element is LayoutAnchorable anchorable && xml.Attribute("PreviousContainer") != null)
            {
                previous[anchorable] = (int)xml.Attribute("PreviousContainer");
                anchorable.PreviousIndex = (int)xml.Attribute("PreviousIndex");
            }
            foreach (XElement child in xml.Elements())
            {
                ((LayoutGroup)element).Items.Add(Read(child, previous));
            }
            return element;
        }
    }
}
