/*
 * Maps toast notification XML onto classes for XmlSerializer. A toast root carries launch and
 * activationType attributes. Its visual binding holds text lines and a nested group/subgroup text,
 * and its actions list holds action elements with activationType, content and arguments
 * attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GenericMessagingPlugin.Services.Repositories.NotificationCenter
{
    [XmlRoot(ElementName = "toast", Namespace = null)]
    public class Toast
    {
        [XmlElement(ElementName = "visual")]
        public TemplateDataVisual Visual;

        [XmlAttribute("launch")]
        public string Launch;

        [XmlAttribute("activationType")]
        public string ActivationType;

        /// <summary>
        /// Items are written as action elements inside one actions wrapper element.
        /// </summary>
        [XmlArray("actions")]
        [XmlArrayItem("action")]
        public TemplateDataActions[] Actions;
    }

    public class TemplateDataActions {        
        /// <summary>
        /// The property is named Type but maps to the activationType attribute.
        /// </summary>
        [XmlAttribute("activationType")]
        public string Type { get; set; }

        [XmlAttribute("content")]
        public string Content { get; set; }

        [XmlAttribute("arguments")]
        public string Arguments { get; set; }
    }
    
    public class TemplateDataVisual {
        [XmlElement(ElementName = "binding")]
        public Binding Binding { get; set; }
    }

    public class Binding {
        /// <summary>
        /// XmlElement on a list writes each string as a repeated sibling text element with no
        /// wrapper element.
        /// </summary>
        [XmlElement(ElementName = "text")]
        public List<string> Texts { get; set; }

        [XmlElement(ElementName = "group")]
        public Group Group { get; set; }
    }

    public class Group {
        [XmlElement(ElementName = "subgroup")]
        public SubGroup SubGroup { get; set; }
    }

    public class SubGroup {
        [XmlElement(ElementName = "text")]
        public string Text { get; set; }
    }
}
