// Stand-in for Actipro's ribbon: plain WPF controls, and the quick access toolbar kept as a list
// that serialises to and from the ribbon's customisation XML.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.Linq;
using ActiproSoftware.Windows.Controls.Ribbon.Customization;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/ribbon", "ActiproSoftware.Windows.Controls.Ribbon")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/ribbon", "ActiproSoftware.Windows.Controls.Ribbon.Controls")]

namespace ActiproSoftware.Windows.Controls.Ribbon
{
    /// <summary>
    /// The ribbon: an items control for its tabs. The quick access toolbar holds controls or the
    /// control paths read from a saved customisation; the stand-in shows no toolbar.
    /// </summary>
    public class Ribbon : ItemsControl
    {
        public ObservableCollection<object> QuickAccessToolBarItems { get; } = new ObservableCollection<object>();

        /// <summary>
        /// The toolbar as a RibbonControlPathList: a control is written as a path of one item with
        /// its name as Id, its text content as Label and its type name.
        /// </summary>
        public string SerializeQuickAccessToolBarItems()
        {
            var list = new RibbonControlPathList();
            list.AddRange(QuickAccessToolBarItems.Select(ToPath));
            return list.ToXml();
        }

        /// <summary>
        /// Replaces the toolbar by the paths of a RibbonControlPathList; XML that is no such list
        /// throws and leaves the toolbar as it was.
        /// </summary>
        public void DeserializeQuickAccessToolBarItems(string value)
        {
            var list = RibbonControlPathList.FromXml(value);
            QuickAccessToolBarItems.Clear();
            foreach (var path in list)
                QuickAccessToolBarItems.Add(path);
        }

        private static RibbonControlPath ToPath(object item)
        {
            if (item is RibbonControlPath path)
                return path;
            var element = item as FrameworkElement;
            var label = item is ContentControl content ? content.Content as string : null;
            return new RibbonControlPath
            {
                new RibbonControlPathItem { Id = element?.Name, Label = label, Type = "ribbon:" + item.GetType().Name },
            };
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Controls
{
    /// <summary>Ribbon button: a plain WPF button.</summary>
    public class Button : System.Windows.Controls.Button
    {
    }

    /// <summary>
    /// Ribbon check box: a WPF check box that, like the ribbon's, toggles when clicked besides
    /// toggling through OnToggle; a derived box that toggles in one place only empties OnToggle.
    /// </summary>
    public class CheckBox : System.Windows.Controls.CheckBox
    {
        protected override void OnClick()
        {
            SetCurrentValue(IsCheckedProperty, IsChecked != true);
            base.OnClick();
        }
    }

    /// <summary>Ribbon tab: its header above its groups, which sit in a row.</summary>
    public class Tab : HeaderedItemsControl
    {
        static Tab()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Tab), new FrameworkPropertyMetadata(typeof(Tab)));
            HeaderedLayout.Apply(typeof(Tab), Dock.Top);
        }
    }

    /// <summary>Ribbon group: its controls in a row, its header beneath them.</summary>
    public class Group : HeaderedItemsControl
    {
        static Group()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Group), new FrameworkPropertyMetadata(typeof(Group)));
            HeaderedLayout.Apply(typeof(Group), Dock.Bottom);
        }
    }

    /// <summary>
    /// The template of tabs and groups: the header docked to one side, the items wrapping in a row.
    /// </summary>
    internal static class HeaderedLayout
    {
        public static void Apply(Type type, Dock headerDock)
        {
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Header") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            header.SetValue(DockPanel.DockProperty, headerDock);
            panel.AppendChild(header);
            panel.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            Control.TemplateProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(new ControlTemplate(type) { VisualTree = panel }));
            ItemsControl.ItemsPanelProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)))));
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Customization
{
    /// <summary>
    /// The saved quick access toolbar: one path per toolbar item. In XML its elements are matched
    /// by name, whatever assembly their XML namespace names.
    /// </summary>
    public class RibbonControlPathList : List<RibbonControlPath>
    {
        private const string RibbonXmlNamespace = "http://schemas.actiprosoftware.com/winfx/xaml/ribbon";

        public string ToXml()
        {
            var ns = XNamespace.Get("clr-namespace:" + typeof(RibbonControlPathList).Namespace + ";assembly=" + typeof(RibbonControlPathList).Assembly.GetName().Name);
            var root = new XElement(ns + nameof(RibbonControlPathList), new XAttribute(XNamespace.Xmlns + "ribbon", RibbonXmlNamespace));
            foreach (var path in this)
            {
                var pathElement = new XElement(ns + nameof(RibbonControlPath));
                if (path.SourceLocation != null)
                    pathElement.SetAttributeValue(nameof(RibbonControlPath.SourceLocation), path.SourceLocation);
                foreach (var item in path)
                {
                    var itemElement = new XElement(ns + nameof(RibbonControlPathItem));
                    itemElement.SetAttributeValue(nameof(RibbonControlPathItem.Id), item.Id);
                    itemElement.SetAttributeValue(nameof(RibbonControlPathItem.Label), item.Label);
                    itemElement.SetAttributeValue(nameof(RibbonControlPathItem.Type), item.Type);
                    pathElement.Add(itemElement);
                }
                root.Add(pathElement);
            }
            return root.ToString();
        }

        public static RibbonControlPathList FromXml(string xml)
        {
            var root = XElement.Parse(xml);
            Expect(root, nameof(RibbonControlPathList));
            var list = new RibbonControlPathList();
            foreach (var pathElement in root.Elements())
            {
                Expect(pathElement, nameof(RibbonControlPath));
                var path = new RibbonControlPath { SourceLocation = (string)pathElement.Attribute(nameof(RibbonControlPath.SourceLocation)) };
                foreach (var itemElement in pathElement.Elements())
                {
                    Expect(itemElement, nameof(RibbonControlPathItem));
                    path.Add(new RibbonControlPathItem
                    {
                        Id = (string)itemElement.Attribute(nameof(RibbonControlPathItem.Id)),
                        Label = (string)itemElement.Attribute(nameof(RibbonControlPathItem.Label)),
                        Type = (string)itemElement.Attribute(nameof(RibbonControlPathItem.Type)),
                    });
                }
                list.Add(path);
            }
            return list;
        }

        private static void Expect(XElement element, string name)
        {
            if (element.Name.LocalName != name)
                throw new FormatException("Expected " + name + ", found " + element.Name.LocalName + ".");
        }
    }

    /// <summary>Where a toolbar item sits in the ribbon, from the outermost item to the control.</summary>
    public class RibbonControlPath : List<RibbonControlPathItem>
    {
        public string SourceLocation { get; set; }
    }

    /// <summary>One step of a control path: the control's id, label and ribbon type name.</summary>
    public class RibbonControlPathItem
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public string Type { get; set; }
    }
}
