/*
 * Defines a custom configuration section for an end point: an optional boolean Test attribute that
 * defaults to false, and a "parameters" collection of name/value elements. The configuration
 * runtime creates each element through CreateNewElement and keys it by Name.
 */
using System;
using System.Configuration;

namespace PRIVIVAN.DNL2.Core.Config    {
    

    public class EndPointConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("Test", DefaultValue = "false", IsRequired = false)]
        public Boolean Test
        {
            get { return ((Boolean)this["Test"]); }
            set { this["Test"] = value; }
        }
        
        /// <summary>
        /// IsDefaultCollection is false, so the entries must sit inside a named "parameters"
        /// element rather than directly under the section.
        /// </summary>
        [ConfigurationProperty("parameters", IsDefaultCollection = false)]
        public ParameterElementCollection Parameters
        {
            get
            {
                return (ParameterElementCollection)base["parameters"];
            }
        }
    }

    public class ParameterElement : ConfigurationElement
    {
        [ConfigurationProperty("name", DefaultValue = "", IsRequired = true)]
        public String Name
        {
            get { return ((String)this["name"]); }
            set { this["name"] = value; }
        }

        /// <summary>
        /// Both name and value are required, so a parameter that omits either attribute fails when
        /// the section is read.
        /// </summary>
        [ConfigurationProperty("value", DefaultValue = "", IsRequired = true)]
        public String Value
        {
            get {return ((String)this["value"]); }
            set { this["value"] = value; }
        }
    }

    public class ParameterElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ParameterElement();
        }

        /// <summary>
        /// Because Name is the key, the collection finds and replaces entries by their name.
        /// </summary>
        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((ParameterElement)element).Name;
        }
    }
}
