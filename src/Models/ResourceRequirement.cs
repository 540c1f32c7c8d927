/*
 * Builds a resource requirement record from a configuration XML string. Each direct "prop" child
 * of the root that has non-blank "id" and "val" attributes becomes a ConfigProperty. Selected ids
 * are then copied into the typed properties, and the remaining fields keep fixed defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace AxIntegratorExtension.Models
{
    public class ResourceRequirement
    {
        public string DataAreaId { get; set; }
        public string ProductConfigurationId { get; set; }
        public string RouteId { get; set; }
        public string ItemNumber { get; set; }
        public string RelationshipType = "ResourceGroup";
        public string RequiredOperationsResourceGroupId { get; set; }
        public string RequiredOperationsResourceType = "Vendor";
        public string WillJobSchedulingUseRequirement = "Yes";
        public string WillOperationSchedulingUseRequirement = "Yes";
        public string RouteOperationId { get; set; }
        public string ProductionSiteId { get; set; }
        public List<ConfigProperty> RouteProperties = new List<ConfigProperty>();

        /// <summary>
        /// _configXml must be well-formed XML, because XElement.Parse throws otherwise; only
        /// children of the root named "prop" are read, not deeper descendants.
        /// </summary>
        public ResourceRequirement(string _configXml, string _dataAreaId, string _routeId)
        {
            var xElements = XElement.Parse(_configXml);
            var resultElements = xElements.XPathSelectElements("prop");

            foreach (var resultElement in resultElements)
            {
                var expPropId = resultElement?.Attribute("id")?.Value.ToString() ?? string.Empty;
                var expPropValue = resultElement?.Attribute("val")?.Value.ToString() ?? string.Empty;

                // Props with a missing or blank id or value are dropped, so they are neither
                // stored nor matched below.
                if (!string.IsNullOrWhiteSpace(expPropId) && !string.IsNullOrWhiteSpace(expPropValue))
                {
                    RouteProperties.Add(new ConfigProperty(expPropId, expPropValue));
                }
            }

            DataAreaId = _dataAreaId;
            RouteId = _routeId;
            // Each lookup takes the first prop with the exact, case-sensitive id, so later
            // duplicates are ignored and absent ids give an empty string; a single prop
            // id="OperationId" val="10" sets RouteOperationId to "10" and leaves the other four
            // empty.
            ItemNumber = RouteProperties.FirstOrDefault(o => o.ExpPropId == "ItemRelation")?.ExpPropValue ?? string.Empty;
            ProductConfigurationId = RouteProperties.FirstOrDefault(o => o.ExpPropId == "ProductConfigurationId")?.ExpPropValue ?? string.Empty;
            RequiredOperationsResourceGroupId = RouteProperties.FirstOrDefault(o => o.ExpPropId == "RequirementId")?.ExpPropValue ?? string.Empty;
            RouteOperationId = RouteProperties.FirstOrDefault(o => o.ExpPropId == "OperationId")?.ExpPropValue ?? string.Empty;
            ProductionSiteId = RouteProperties.FirstOrDefault(o => o.ExpPropId == "ProductionSiteId")?.ExpPropValue ?? string.Empty;
        }
    }
}
