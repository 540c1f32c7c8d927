/*
 * Runs whole saves through DfoIntegratorExtension, BeforeSaveToAx then AfterSaveToAx, against the
 * OData service and checks what each save job left in the entities. One seeded sales-order save,
 * Order, runs once and is shared by the facts that only read its results. A test that needs other
 * seed data, another culture, a quote, a failed save or a changed configuration builds its own
 * D365Save. It seeds that save with all the example records or with all but the entities it names.
 * Each D365Save has its own company, so default queries never see another save's records.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Experlogix.MPC.Common;
using Experlogix.MPC.Common.Integration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AxIntegratorExtension.Tests
{
    /// <summary>The jobs of a save (shared/JOBS.md 1 to 5 and 7), through DfoIntegratorExtension as the configurator calls it.</summary>
    public class SaveJobTests
    {
        /// <summary>
        /// Static so the seed and the save happen once for the class even though xUnit makes a new
        /// instance per test. The facts reading it must leave its records unchanged.
        /// </summary>
        static readonly D365Save Order = new D365Save().Seed().Run();

        [Fact]
        public void BeforeSaveTakesTheCompanyAndDoesNotCancel()
        {
            var extension = new DfoIntegratorExtension();
            // A fresh extension with an empty SaveContext shows that the company name is taken
            // from the AxContext alone.
            extension.BeforeSaveToAx(Order.Context(), Order.Xml, new SaveContext(), out bool cancel);
            Assert.Equal(Order.Company, extension.CompanyName);
            Assert.False(cancel);
        }

        [Fact]
        public void SalesOrderSaveActivatesTheLinesBomAndRouteVersions()
        {
            // The seeded versions are inactive (see AnUnsuccessfulSaveChangesNothing), so a single
            // Yes per query means the existing version was switched on, not a second one added.
            Assert.Equal(new[] { "Yes" }, Order.Values("BillOfMaterialsVersions", "IsActive"));
            Assert.Equal(new[] { "Yes" }, Order.Values("RouteVersions", "IsActive"));
        }

        [Fact]
        public void SalesOrderSaveReplacesLineDetailsAndWritesASublinePerDoorId()
        {
            var details = Order.Get("TargetLineDetails").Single();
            // The seeded line detail has a Remark, so a null Remark shows the record was replaced.
            Assert.Null(details["Remark"]);
            Assert.Equal(1, (int)details["LineNumber"]);
            // One subline per door id, each with its own SubLineQuantity: D-101 gets 2 and D-102
            // gets 1.
            Assert.Equal(new[] { "D-101:2", "D-102:1" }, Order.Get("TargetSubLines").Select(r => r["DoorId"] + ":" + r["SubLineQuantity"]));
        }

        [Fact]
        public void SublinesOfASalesLineOtherThanTheFirstReferToItsLineDetail()
        {
            // The seeded order line is swapped for a copy with SalesOrderLineNumber 2, so the line
            // being saved is not the first one.
            var save = new D365Save().Seed("ExpSalesOrderLines");
            var line = JObject.Parse(save.Example("records.json"))["ExpSalesOrderLines"][0];
            line["SalesOrderLineNumber"] = 2;
            JsonHttpClient.PostData(D365Save.Url("ExpSalesOrderLines"), line.ToString(), "Bearer test", out _);
            save.Run();
            string Keys(JObject r) => r["OrderLineNumber"] + ":" + r["LineNumber"];
            Assert.Contains("2:1", save.Get("TargetLineDetails").Select(Keys));
            Assert.Equal(new[] { "2:1", "2:1" }, save.Get("TargetSubLines").Select(Keys));
        }

        [Fact]
        public void SalesOrderSavePatchesADifferentVariantDescription()
        {
            // The door variant's seeded description differs, so it is patched to one built from
            // the dimensions; compare AVariantDescriptionEqualToTheStoredOneIsNotPatched.
            Assert.Equal(new[] { "Oak swing door 40.25\" x 12.50\"", "Glass pane" }, Order.Values("ReleasedProductVariants", "ProductDescription"));
        }

        [Fact]
        public void SalesOrderSaveReplacesTheCutListWithTheOptionsThatHaveAParent()
        {
            // The seeded EXT-OLD row is gone, and only the option that has a parent item is
            // written.
            Assert.Equal(new[] { "EXT-HEAD" }, Order.Values("SalesLineMaterialCutLists", "ItemId"));
        }

        [Fact]
        public void SalesOrderSaveReplacesTheVariantAttributesThatHaveAValue()
        {
            // ToLookup gives an empty sequence for an attribute that was never written, as
            // ShapeDim2 is, instead of throwing.
            var door = Order.Get("AGNEcoResProductAttributes").Where(r => (string)r["DistinctProductVariant_DisplayProductNumber"] == "V-0001")
                .ToLookup(r => (string)r["Attribute"], r => (string)r["Value"]);
            Assert.Equal(new[] { "42" }, door["Weight"]);
            Assert.Equal(new[] { "12.50 x 40.25 x 12.5" }, door["EdgeDim1"]);
            Assert.Equal(new[] { "0 x 40.25" }, door["EdgeDim2"]);
            Assert.Empty(door["ShapeDim2"]);
            Assert.Equal(new[] { "Swing" }, door["OE_DoorType"]);
            Assert.Equal(new[] { "36  single door" }, door["OE_DoorDesc"]);
            var glass = Order.Get("AGNEcoResProductAttributes").Where(r => (string)r["DistinctProductVariant_DisplayProductNumber"] == "V-0002")
                .ToDictionary(r => (string)r["Attribute"], r => (string)r["Value"]);
            Assert.Equal("3.50", glass["Sq. Ft"]);
            Assert.Equal(8, glass.Count);
        }

        [Fact]
        public void SalesOrderSaveWritesTheConfigTableRows()
        {
            // Level is 0 for the line's own item and 1 for the GLASS-10 sub-assembly.
            Assert.Equal(new[] { Order.Item + ":0", "GLASS-10:1" }, Order.Get("AGNSalesConfigurators").Select(r => r["ItemNumber"] + ":" + r["Level"]));
        }

        [Fact]
        public void DecimalQuantitiesAndLengthsAreReadAndWrittenAlikeUnderACommaCulture()
        {
            var save = new D365Save().Seed();
            // A fractional CostQuantity of 2.5 makes any culture-dependent parse or format show up
            // in the stored quantities.
            save.Xml = save.Xml.Replace("<property id=\"CostQuantity\">2</property>", "<property id=\"CostQuantity\">2.5</property>");
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma. The stored values must still read 2.5 and 12.5,
            // so both reading the XML and writing the records must not depend on the current
            // culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                save.Run();
            }
            finally
            {
                // The culture is restored in finally so that later tests on this thread do not run
                // under de-DE.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(new[] { "1", "2.5" }, save.Values("AGNSalesConfigurators", "Quantity"));
            Assert.Equal(new[] { "12.5" }, save.Values("SalesLineMaterialCutLists", "Length"));
        }

        [Fact]
        public void NotesWithADocuRefBecomeExternalAndTheOthersStayInternal()
        {
            // Of the order's two notes, the one with a DocuRef becomes External and the other
            // stays Internal.
            Assert.Equal(new[] { "External", "Internal" }, Order.Values("SalesOrderLineDocumentAttachments", "AccessRestriction"));
        }

        [Fact]
        public void TheShapeImageIsWrittenAsEpsAndMovedToTheDestination()
        {
            // The name uses SalesId because Context puts it into EntityIdentifier.Id.
            string name = "DEV_" + D365Save.SalesId + "_" + Order.Item + "_CFG-0001.eps";
            // The file must begin like an EPS file and exist only in ImagesDest, that is, it was
            // moved rather than copied.
            Assert.StartsWith("%!PS-Adobe", File.ReadAllText("ImagesDest\\" + name));
            Assert.False(File.Exists("Images\\" + name));
        }

        [Fact]
        public void AnUnsuccessfulSaveChangesNothing()
        {
            // With successful false, AfterSaveToAx must leave every seeded record as it was and
            // keep no config lines.
            var save = new D365Save().Seed().Run(successful: false);
            Assert.NotNull(save.Get("TargetLineDetails").Single()["Remark"]);
            Assert.Empty(save.Get("TargetSubLines"));
            Assert.Equal(new[] { "No" }, save.Values("BillOfMaterialsVersions", "IsActive"));
            Assert.Empty(save.Extension.ConfigLines);
        }

        [Fact]
        public void TheOtherHooksHandOnToTheBase()
        {
            // The remaining hooks are called on a fresh extension in the configurator's order and
            // must act as the base does: no cancel set and a validation result returned.
            var extension = new DfoIntegratorExtension();
            extension.Begin();
            extension.BeforeCreateEntity(Order.Context(), Order.Xml, out bool cancelCreate);
            extension.AfterCreateEntity(Order.Context(), true, Order.Xml);
            extension.ValidateEntity(Order.Context(), Order.Xml, out ValidationResult result);
            extension.GetExtensionData(null, new SaveContext(), out bool cancelData);
            extension.BeforeSave(Order.Xml, new SaveContext { IsNewConfiguration = true }, out bool cancelSave);
            extension.AfterSave(true, Order.Xml, new SaveContext());
            extension.End();
            Assert.False(cancelCreate || cancelData || cancelSave);
            Assert.NotNull(result);
        }

        [Fact]
        public void AQuoteActivatesNothingAndMakesTheQuotationNotesExternal()
        {
            // A quotation save activates no versions and writes no sublines. Its note goes to the
            // quotation line attachments as External, while the two seeded sales-order notes stay
            // Internal.
            var save = new D365Save().Seed().Run(quote: true);
            Assert.Equal(new[] { "No" }, save.Values("BillOfMaterialsVersions", "IsActive"));
            Assert.Empty(save.Get("TargetSubLines"));
            Assert.Equal(new[] { "External" }, save.Values("AGNSalesQuotationLineDocumentAttachments", "AccessRestriction"));
            Assert.Equal(new[] { "Internal", "Internal" }, save.Values("SalesOrderLineDocumentAttachments", "AccessRestriction"));
        }

        /// <summary>
        /// Two ways to change the line: its series goes from AGNDoor to CSILine, or its
        /// ERP_ConfigID property is removed.
        /// </summary>
        [Theory]
        [InlineData("seriesid=\"AGNDoor\"", "seriesid=\"CSILine\"")]
        [InlineData("<property id=\"ERP_ConfigID\">CFG-0001</property>", "")]
        public void ACsiLineOrALineWithoutConfigGetsNoVariantAttributes(string from, string to)
        {
            var save = new D365Save().Seed();
            save.Xml = save.Xml.Replace(from, to);
            save.Run();
            // The variant attributes keep their two seeded values, yet both config-table rows are
            // still written.
            Assert.Equal(new[] { "40", "3.00" }, save.Values("AGNEcoResProductAttributes", "Value"));
            Assert.Equal(2, save.Get("AGNSalesConfigurators").Length);
        }

        [Fact]
        public void ALineNotInExpSalesOrderLinesGetsNothingWritten()
        {
            // Without a matching ExpSalesOrderLines record the save writes nothing. Versions stay
            // inactive, the seeded cut list and two attributes remain, and no config rows or
            // sublines appear.
            var save = new D365Save().Seed("ExpSalesOrderLines").Run();
            Assert.Equal(new[] { "No" }, save.Values("BillOfMaterialsVersions", "IsActive"));
            Assert.Empty(save.Get("TargetSubLines"));
            Assert.Equal(new[] { "EXT-OLD" }, save.Values("SalesLineMaterialCutLists", "ItemId"));
            Assert.Equal(2, save.Get("AGNEcoResProductAttributes").Length);
            Assert.Empty(save.Get("AGNSalesConfigurators"));
        }

        [Fact]
        public void AVariantDescriptionEqualToTheStoredOneIsNotPatched()
        {
            // V-0001 is seeded by hand already holding the description the save would build; the
            // escaped \" in the JSON are plain quotes in the value.
            var save = new D365Save().Seed("ReleasedProductVariants");
            JsonHttpClient.PostData(D365Save.Url("ReleasedProductVariants"), "{\"dataAreaId\":\"" + save.Company + "\",\"ProductVariantNumber\":\"V-0001\",\"ProductDescription\":\"Oak swing door 40.25\\\" x 12.50\\\"\"}", "Bearer test", out _);
            save.Run();
            const string patched = "UPDATE VARIANT DESCRIPTION create call response";
            // The patch message in the captured log shows whether a patch was sent. Order, whose
            // seeded description differs, logs it, and this save must not.
            Assert.Contains(patched, Order.Log);
            Assert.DoesNotContain(patched, save.Log);
        }

        [Fact]
        public void AFailedActivationIsLoggedAndTheSaveGoesOn()
        {
            // With no BOM version seeded, activation fails. The error is logged, and the route
            // activation and both sublines still happen.
            var save = new D365Save().Seed("BillOfMaterialsVersions").Run();
            Assert.Contains("Error in Activate Line BOM for Item: " + save.Item, save.Log);
            Assert.Equal(new[] { "Yes" }, save.Values("RouteVersions", "IsActive"));
            Assert.Equal(2, save.Get("TargetSubLines").Length);
        }

        [Fact]
        public void BothLayoutsGiveTheirConfigLines()
        {
            var save = new D365Save();
            // The example has the line directly under the root. The other layout nests a copy of
            // it, with id 1, under the childconfigs of a lineitem 0.
            var line = XElement.Parse(save.Xml).Element("lineitem");
            var child = new XElement(line);
            child.SetAttributeValue("id", 1);
            var plLayout = new XElement("configuration", new XElement("lineitem", new XAttribute("id", 0), new XElement("childconfigs", child)));

            save.Extension.ExtractLineXml(save.Context(), plLayout.ToString(), 0);
            save.Extension.ExtractLineXml(save.Context(), save.Xml, 0);
            Assert.Equal(new[] { 1, 0 }, save.Extension.ConfigLines.Select(c => c.LineId));
        }
    }
}
