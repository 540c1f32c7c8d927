/*
 * Builds one cut-list row for a sales order from a configuration XML element. As in CnfgTableCat,
 * the element's non-blank "property" children are collected into ConfigProperty pairs. Fixed ids
 * are then looked up, first match winning, to fill the part, finish, cut ends, length, quantity,
 * handing and yield fields. String fields default to empty and numeric fields to 0 when the id is
 * missing.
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
    public class cutListCat
    {
        public string SalesId { get; set; }
        public Int32? LineNum  { get; set; }
        public string ParentItemId  { get; set; }
        public string ItemId { get; set; }
        public string Description { get; set; }
        public string Finish { get; set; }
        public string Modification { get; set; }
        public string Position { get; set; }
        public string HorLeftEnd { get; set; }
        public string HorRightEnd { get; set; }
        public double? Lenght { get; set; }
        public string Elevation { get; set; }
        public double? Qty { get; set; }
        public string Handing { get; set; }
        public double? BomYield { get; set; }
        public cutListCat(XElement _configXml,string _salesOrderId)
        {            
            
            var properties = new List<ConfigProperty>();
            foreach (var xelem in _configXml.XPathSelectElements("property"))
            {
                string propId = xelem?.Attribute("id")?.Value.ToString() ?? string.Empty;                
                string propValue = xelem?.Value.ToString() ?? string.Empty;                              
               
                if ((!String.IsNullOrWhiteSpace(propId)) && (!String.IsNullOrWhiteSpace(propValue))) 
                {
                    // Each double quote in the value becomes a space, so 96.5" is stored as "96.5
                    // ". A value made only of a quote becomes a single space and is still kept,
                    // because the blank check runs before the replacement.
                    properties.Add(new ConfigProperty( propId , propValue.Replace('"', ' ')));    
                }
            }
            SalesId = _salesOrderId;
            ItemId = properties?.FirstOrDefault(o => o.ExpPropId == "ERP_ItemNo")?.ExpPropValue ?? string.Empty;
            Description = properties?.FirstOrDefault(o => o.ExpPropId == "ProductDesc")?.ExpPropValue ?? string.Empty;
            Finish = properties?.FirstOrDefault(o => o.ExpPropId == "AlumFinish")?.ExpPropValue ?? string.Empty;
            Modification = properties?.FirstOrDefault(o => o.ExpPropId == "Modification")?.ExpPropValue ?? string.Empty;
            Position = properties?.FirstOrDefault(o => o.ExpPropId == "ExtLocation")?.ExpPropValue ?? string.Empty;
            HorLeftEnd = properties?.FirstOrDefault(o => o.ExpPropId == "HorLeftCut")?.ExpPropValue ?? string.Empty;
            HorRightEnd = properties?.FirstOrDefault(o => o.ExpPropId == "HorRightCut")?.ExpPropValue ?? string.Empty;
            Lenght = Convert.ToDouble(properties?.FirstOrDefault(o => o.ExpPropId == "CutLength")?.ExpPropValue, CultureInfo.InvariantCulture);
            ParentItemId = properties?.FirstOrDefault(o => o.ExpPropId == "Parent_ItemNo")?.ExpPropValue ?? string.Empty;
            // Elevation is read from the Parent_ConfigId property, not from a property named after
            // it.
            Elevation = properties?.FirstOrDefault(o => o.ExpPropId == "Parent_ConfigId")?.ExpPropValue ?? string.Empty;
            // A missing SalesQty gives 0. BomYield below is read the same way.
            Qty = Convert.ToDouble(properties?.FirstOrDefault(o => o.ExpPropId == "SalesQty")?.ExpPropValue, CultureInfo.InvariantCulture);
            Handing = properties?.FirstOrDefault(o => o.ExpPropId == "Handing")?.ExpPropValue ?? string.Empty;
            BomYield = Convert.ToDouble(properties?.FirstOrDefault(o => o.ExpPropId == "BomYield")?.ExpPropValue, CultureInfo.InvariantCulture);
        }        
    }
}
