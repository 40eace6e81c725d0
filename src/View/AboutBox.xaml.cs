/*
 * Backs an about window whose text properties are read by bindings, drawing each value from a
 * fixed string, an assembly attribute, the view model in DataContext, or an XML document held by
 * an XmlDataProvider resource. CalculatePropertyValue reads the matching assembly attribute
 * through reflection and falls back to GetLogicalResourceString, which runs an XPath query against
 * the document from ResourceXmlDocument. That document is looked up once and cached in xmlDoc. If
 * the resource cannot be found, every XML lookup yields an empty string. Clicking the product
 * hyperlink hands its URI to Process.Start.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Navigation;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Diagnostics;

using Galtevik.ViewModel;

namespace Galtevik.View
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        /// <summary>
        /// Only loads the XAML; callers outside subclasses must use the constructor that takes a
        /// parent window.
        /// </summary>
        protected AboutBox()
        {
            InitializeComponent();
        }

        public AboutBox(Window parent)
            : this()
        {
            // An owned window stays above its owner and is minimized along with it.
            this.Owner = parent;
        }

        // Event handler for click on the product hyperlink label.
        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Null or empty URIs are ignored and the event is left unhandled; AbsoluteUri below
            // throws for a relative URI.
            if (e.Uri != null && !string.IsNullOrEmpty(e.Uri.OriginalString))
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                // Marking the event handled stops the hyperlink from also trying to navigate on
                // its own.
                e.Handled = true;
            }
        }

        #region Xml Reference Properties

        /// <summary>
        /// Gets the product title.
        /// </summary>
        public string ProductTitle
        {
            get
            {
                string productTitle = "Immunoblot Software";
                if (string.IsNullOrEmpty(productTitle))
                {
                    // Fallback title is the executing assembly's CodeBase file name without its
                    // extension.
                    productTitle = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);

                }
                return productTitle;
            }
        }

        /// <summary>
        /// Gets the current version.
        /// </summary>
        public string Version
        {
            get
            {
                string version = string.Empty;
                // Whenever the assembly reports a version, the literal string below is returned;
                // the XML Version node is read only when the version is null.
                if (Assembly.GetExecutingAssembly().GetName().Version != null)
                {
                    version = "1.9.0";
                }
                else
                {
                    version = GetLogicalResourceString(xPathVersion);
                }
                return version;
            }
        }

        public string LibVersion
        {
            get
            {
                string version = string.Empty;
                // Empty unless the inherited DataContext is a MainWindowVM, whose GodVersion is
                // shown.
                if (DataContext is MainWindowVM)
                {
                    version = (DataContext as MainWindowVM).GodVersion;
                }

                return version;
            }
        }
        /// <summary>
        /// Gets the description about the application.
        /// </summary>
        public string Description
        {
            get { return CalculatePropertyValue<AssemblyDescriptionAttribute>(propertyNameDescription, xPathDescription); }
        }

        /// <summary>
        /// Gets the product's full name.
        /// </summary>
        public string Product
        {
            get { return "Immunoblot Software"; }
        }

        /// <summary>
        /// Gets the copyright information for the product.
        /// </summary>
        public string Copyright
        {
            get { return CalculatePropertyValue<AssemblyCopyrightAttribute>(propertyNameCopyright, xPathCopyright); }
        }

        /// <summary>
        /// Gets the company information for the product.
        /// </summary>
        public string Company
        {
            get { return CalculatePropertyValue<AssemblyCompanyAttribute>(propertyNameCompany, xPathCompany); }
        }

        /// <summary>
        /// Gets the link information for the product.
        /// </summary>
        public string LinkText
        {
            get { return GetLogicalResourceString(xPathLink); }
        }

        /// <summary>
        /// Gets the link uri for the product.
        /// </summary>
        public string LinkUri
        {
            get { return GetLogicalResourceString(xPathLinkUri); }
        }

        #endregion Xml Reference Properties

        #region Private Methods

        private string CalculatePropertyValue<T>(string propertyName, string xpathQuery)
        {
            string result = string.Empty;

            // Inherited attributes are not searched, and only the first match is used when several
            // exist.
            object[] arrCustomAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);

            if (arrCustomAttributes.Length > 0)
            {
                T attrInstance = (T)arrCustomAttributes[0];

                PropertyInfo pi = attrInstance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (pi != null)
                {
                    result = pi.GetValue(arrCustomAttributes[0], null) as string;
                }
            }

            if (result == string.Empty)
            {
                result = GetLogicalResourceString(xpathQuery);
            }

            return result;
        }

        #endregion Private Methods

        #region Protected Methods

        /// <summary>
        /// The resource is looked up only while xmlDoc is null, so a failed lookup is retried on
        /// every access. Being virtual, a subclass can supply a different document.
        /// </summary>
        protected virtual XmlDocument ResourceXmlDocument
        {
            get
            {
                if (xmlDoc == null)
                {
                    // find the aboutProvider XmlDataProvider and return the XmlDocument
                    XmlDataProvider xdp = TryFindResource("aboutProvider") as XmlDataProvider;
                    if (xdp != null)
                    {
                        xmlDoc = xdp.Document;

                    }
                }
                return xmlDoc;
            }
        }

        protected virtual string GetLogicalResourceString(string xpathQuery)
        {
            string result = string.Empty;

            XmlDocument doc = ResourceXmlDocument;

            if (doc != null)
            {
                XmlNode node = doc.SelectSingleNode(xpathQuery);

                if (node != null)
                {
                    if (node is XmlAttribute)
                    {
                        //  XmlAttribute
                        result = node.Value;
                    }
                    else
                    {
                        // Must be XmlElement
                        result = node.InnerText;
                    }
                }
            }
            return result;
        }
        #endregion Protected Methods

        #region Private Fields

        /// <summary>
        /// Lazily filled cache behind ResourceXmlDocument.
        /// </summary>
        XmlDocument xmlDoc;
        const string propertyNameTitle = "Title";
        const string propertyNameDescription = "Description";
        const string propertyNameProduct = "Product";
        const string propertyNameCopyright = "Copyright";
        const string propertyNameCompany = "Company";

        /// <summary>
        /// XPath queries are relative to the document root, so they assume an ApplicationInfo root
        /// element.
        /// </summary>
        const string xPathRoot = "ApplicationInfo/";
        const string xPathTitle = "ApplicationInfo/Title";
        const string xPathVersion = "ApplicationInfo/Version";
        const string xPathDescription = "ApplicationInfo/Description";
        const string xPathProduct = "ApplicationInfo/Product";
        const string xPathCopyright = "ApplicationInfo/Copyright";
        const string xPathCompany = "ApplicationInfo/Company";
        const string xPathLink = "ApplicationInfo/Link";
        const string xPathLinkUri = "ApplicationInfo/Link/@Uri";

        #endregion Private Fields
    }
}
