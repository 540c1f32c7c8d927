/*
 * Pulls a product description and a variant number out of a configuration XML element. It collects
 * the element's "property" children that have a non-blank id and value into VarDescConfigProperty
 * pairs, then reads the first pair for each of two fixed ids. Level-2 diagnostic log lines mark
 * the start and end.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;
using Experlogix.Common.Utility;

namespace AxIntegratorExtension.Models
{
    /// <summary>
    /// Holds one id/value pair, used only while the VariantDescription constructor is building its
    /// lookup list.
    /// </summary>
    public class VarDescConfigProperty
    {
        public string PropId { get; set; }
        public string PropValue { get; set; }
        public VarDescConfigProperty(string _propId, string _propValue)
        {
            this.PropId = _propId;
            this.PropValue = _propValue;
        }
    }

    public class VariantDescription
    {        
        // =============================================
        // Variant Description Class definition
        // =============================================
        
        public string VariantDescriptionVal { get; set; }
        public string VariantNumberVal { get; set; }        
        
        // =============================================
        // Constructor
        // =============================================
        public VariantDescription(XElement _configXml)
        {
            Experlogix.Common.Utility.Log.WriteDiagIf(2, "Start Add List Variant Description Property");
            var variantDescriptProperties = new List<VarDescConfigProperty>();
            // Only direct "property" children are read. Properties nested deeper in the element
            // are not collected.
            foreach (XElement xelem in _configXml.XPathSelectElements("property"))
            {
                string propId = xelem?.Attribute("id")?.Value.ToString() ?? string.Empty;
                string propValue = xelem?.Value.ToString() ?? string.Empty;
                if ((!string.IsNullOrWhiteSpace(propId)) && (!string.IsNullOrWhiteSpace(propValue)))
                {
                    variantDescriptProperties.Add(new VarDescConfigProperty(propId, propValue));
                }
            }

            // A missing or blank CRM_ProductDesc leaves VariantDescriptionVal empty rather than
            // null. VariantNumberVal on the next line follows the same rule.
            VariantDescriptionVal = variantDescriptProperties?.FirstOrDefault(o => o.PropId == "CRM_ProductDesc")?.PropValue ?? string.Empty;
            VariantNumberVal = variantDescriptProperties?.FirstOrDefault(o => o.PropId == "ERP_ProductVariantNumber")?.PropValue ?? string.Empty;
            Experlogix.Common.Utility.Log.WriteDiagIf(2, "End  Add List Variant Description Property");
        }
    }
}
