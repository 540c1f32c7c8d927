/*
 * Turns one configuration XML element into a flat record for a configured item. The constructor
 * first gathers the element's direct "property" children into ConfigProperty id/value pairs. It
 * then looks up fixed ids to fill the item, config, site, warehouse, BOM level, review and
 * quantity fields, and stores the sales order id given by the caller. Each lookup takes the first
 * pair with a matching id, so any later duplicate id is ignored.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;
using System.Globalization;
using Experlogix.Common.Utility;
using System.Security.Cryptography.X509Certificates;

namespace AxIntegratorExtension.Models
{
    public class CnfgTableCat
    {
        public string ItemNo { get; set; }
        public string ConfigId { get; set; }
        public string SiteId { get; set; }
        public string WarehouseId { get; set; }
        public Int32? BomLevel { get; set; }
        public string SalesOrderId { get; set; }
        public string Review { get; set; }
        public double? Quantity { get; set; }

        public CnfgTableCat(XElement _configXml,string _salesOrderId)
        {
            var properties = new List<ConfigProperty>();
            foreach (var xelem in _configXml.XPathSelectElements("property"))
            {
                // A property with no "id" attribute gets an empty id and is dropped by the check
                // below.
                string propId = xelem?.Attribute("id")?.Value.ToString() ?? string.Empty;                
                string propValue = xelem?.Value.ToString() ?? string.Empty;                              
               
                // Pairs whose id or value is blank or whitespace are never stored, so their
                // lookups below fall back to an empty string.
                if ((!String.IsNullOrWhiteSpace(propId)) && (!String.IsNullOrWhiteSpace(propValue))) 
                {
                    properties.Add(new ConfigProperty(propId, propValue));    
                }
            }
            ItemNo = properties?.FirstOrDefault(o => o.ExpPropId == "ERP_ItemNo")?.ExpPropValue ?? string.Empty;
            ConfigId = properties?.FirstOrDefault(o => o.ExpPropId == "ERP_ConfigID")?.ExpPropValue ?? string.Empty;
            SiteId = properties?.FirstOrDefault(o => o.ExpPropId == "ShippingSiteId")?.ExpPropValue ?? string.Empty;
            WarehouseId = properties?.FirstOrDefault(o => o.ExpPropId == "ShippingWarehouseId")?.ExpPropValue ?? string.Empty;
            // Convert.ToInt32 of a null string returns 0, so a missing BomLevel gives 0 rather
            // than null. Non-numeric text throws a FormatException.
            BomLevel = Convert.ToInt32(properties?.FirstOrDefault(o => o.ExpPropId == "BomLevel")?.ExpPropValue);
            Review = properties?.FirstOrDefault(o => o.ExpPropId == "Review")?.ExpPropValue ?? string.Empty;
            // Parsing uses the invariant culture, so "2.5" reads as 2.5 whatever the server's
            // locale is. A missing CostQuantity gives 0.
            Quantity = Convert.ToDouble(properties?.FirstOrDefault(o => o.ExpPropId == "CostQuantity")?.ExpPropValue, CultureInfo.InvariantCulture);
            SalesOrderId = _salesOrderId;
        }        
    }
}
