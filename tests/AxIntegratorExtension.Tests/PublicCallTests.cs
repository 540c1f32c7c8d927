/*
 * Calls the extension's public pieces one at a time against the OData service at D365Save.Server,
 * without a full before-and-after save. The pieces are the config-table, variant-attribute and
 * route-requirement writers, the batch-response reader, ConfigLine's parsing of the example line
 * and its image handling, and the boolean setting reader. Tests that need the example or the
 * service each make their own D365Save, so their company, item and derived sales ids are unique
 * and their queries see only their own records. None of them calls Seed, so the service holds only
 * what the test posts itself or what the call under test writes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using AxIntegratorExtension.Models;
using Xunit;

namespace AxIntegratorExtension.Tests
{
    /// <summary>The public calls (shared/JOBS.md 6) and the parts that the saves rest on.</summary>
    public class PublicCallTests
    {
        /// <summary>
        /// Takes the first lineitem element directly under the root of the example configuration,
        /// in which D365Save.Example has already put this save's company and item.
        /// </summary>
        static XElement Line(D365Save save) => XElement.Parse(save.Xml).Element("lineitem");

        [Fact]
        public void SaveCnfgTableWritesOneRecordPerRow()
        {
            var save = new D365Save();
            // Each option of the CnfgTable1 category becomes one CnfgTableCat row carrying the
            // sales id SO-<company>, which no other save shares.
            var rows = Line(save).Elements("category").Single(c => (string)c.Attribute("id") == "CnfgTable1").Elements("option")
                .Select(o => new CnfgTableCat(o, "SO-" + save.Company)).ToList();
            save.Extension.SaveCnfgTable(save.Context(), rows);
            // Filtering on that sales id rather than on dataAreaId picks out only the rows
            // SaveCnfgTable wrote, expected in the options' order: the line's item, then GLASS-10.
            Assert.Equal(new[] { save.Item, "GLASS-10" }, save.Get("AGNSalesConfigurators", "SalesOrder eq 'SO-" + save.Company + "'").Select(r => (string)r["ItemNumber"]));
        }

        [Fact]
        public void SaveProductVariantAttributesReplacesEachAttributeWithAValue()
        {
            var save = new D365Save();
            string variant = "PV-" + save.Company;
            // A Flat value for Edge type is stored on the variant first, so the call has an
            // existing attribute to replace.
            JsonHttpClient.PostData(D365Save.Url("AGNEcoResProductAttributes"), "{\"dataAreaId\":\"" + save.Company + "\",\"DistinctProductVariant_DisplayProductNumber\":\"" + variant + "\",\"Attribute\":\"Edge type\",\"Value\":\"Flat\"}", "Bearer test", out _);
            // CompanyName is set by hand because BeforeSaveToAx, which fills it from the context,
            // is not run here.
            save.Extension.CompanyName = save.Company;
            // Of the two attributes, the one whose ExpPropValue is empty must be skipped and the
            // other must replace the Flat row, leaving exactly one record.
            save.Extension.SaveProductVariantAttributes(save.Context(), variant, new List<ExtensionAttribute>
            {
                new ExtensionAttribute("Edge type", "XOPT_EDGETYPE") { ExpPropValue = "Beveled" },
                new ExtensionAttribute("Edge #", "XOPT_EDGENUM") { ExpPropValue = "" },
            });
            var stored = save.Get("AGNEcoResProductAttributes", "DistinctProductVariant_DisplayProductNumber eq '" + variant + "'");
            Assert.Equal(new[] { "Edge type:Beveled" }, stored.Select(r => r["Attribute"] + ":" + r["Value"]));
        }

        [Fact]
        public void RouteResourceRequirementsAreBuiltFromPropsAndWritten()
        {
            var save = new D365Save();
            // The requirement is read from the prop elements of a route element: item, operation,
            // requirement and an empty production site. The company and route id come in as
            // separate arguments.
            save.Extension.ResourceRequirements.Add(new ResourceRequirement(
                "<route><prop id='ItemRelation' val='" + save.Item + "'/><prop id='OperationId' val='OP10'/><prop id='RequirementId' val='PAINT'/><prop id='ProductionSiteId' val=''/></route>",
                save.Company, "RTE-100"));
            save.Extension.SaveRouteResourceRequirementsInBatch(save.Context());
            var stored = save.Get("ExpRouteResourceRequirements").Single();
            // All written fields are compared as one joined string. The empty ProductionSiteId
            // gives an empty slot between PAINT and ResourceGroup, and ResourceGroup comes from
            // none of the props.
            Assert.Equal(save.Item + ",RTE-100,OP10,PAINT,,ResourceGroup", string.Join(",", new[] { "ItemNumber", "RouteId", "RouteOperationId", "RequiredOperationsResourceGroupId", "ProductionSiteId", "RelationshipType" }.Select(f => (string)stored[f])));
        }

        [Fact]
        public async Task ReadHttpContentsReadsABatchAnswerBackIntoItsResponses()
        {
            var save = new D365Save();
            // Builds an OData $batch by hand: one changeset holding a POST that creates a
            // BatchTests record, a PATCH of that record and a DELETE of a key that does not exist,
            // with content ids 1 to 3.
            var changeset = new MultipartContent("mixed", "changeset_test");
            changeset.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Post, D365Save.Url("BatchTests"), 1, "{\"dataAreaId\":\"" + save.Company + "\"}"));
            changeset.Add(JsonHttpClient.CreateHttpMessageContent(new HttpMethod("PATCH"), D365Save.Url("BatchTests(dataAreaId='" + save.Company + "')"), 2, "{\"Name\":\"patched\"}"));
            changeset.Add(JsonHttpClient.CreateHttpMessageContent(HttpMethod.Delete, D365Save.Url("BatchTests(dataAreaId='none')"), 3));
            var batch = new MultipartContent("mixed", "batch_test") { changeset };
            // A bare HttpClient with no authorization header sends the batch, so what is under
            // test is ReadHttpContents turning the multipart answer back into responses.
            using (var client = new HttpClient())
            {
                var answer = await client.PostAsync(D365Save.Url("$batch"), batch);
                var responses = await JsonHttpClient.ReadHttpContents(await answer.Content.ReadAsMultipartAsync());
                // The responses come back in request order: 201 for the create, 204 for the patch
                // and 404 for the missing key. The create's body echoes the new record with this
                // company.
                Assert.Equal(new[] { 201, 204, 404 }, responses.Select(r => (int)r.StatusCode));
                Assert.Contains(save.Company, await responses[0].Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public void ConfigLineReadsASalesOrderLine()
        {
            var save = new D365Save();
            // One lineitem element yields the item, config and record ids, a door id per DoorId
            // value, the cut-list and config-table categories, the glass sub-assembly items and
            // the extension attributes.
            var line = new ConfigLine(Line(save), "SO-" + save.Company, true);
            Assert.Equal(save.Item + " CFG-0001 REC-1001", line.ItemId + " " + line.ConfigId + " " + line.Exp_RecordId);
            Assert.Equal(new[] { "D-101", "D-102" }, line.DoorIdVals.Select(d => d.DoorIdVal));
            // The second cut-list category has an empty ParentItemId, which is why a full save
            // leaves a single cut-list row in SaveJobTests.
            Assert.Equal(new[] { save.Item, "" }, line.CutListCats.Select(c => c.ParentItemId));
            Assert.Equal(new[] { save.Item, "GLASS-10" }, line.CnfgTableCats.Select(c => c.ItemNo));
            Assert.Equal(new[] { "GLASS-10" }, line.GlassSubAssyItems);
            var edge = line.ExtensionAttributes.Where(a => a.AxExtensionProp.StartsWith("EdgeDim")).Select(a => a.ExpPropValue);
            // These two EdgeDim strings are the same ones
            // SalesOrderSaveReplacesTheVariantAttributesThatHaveAValue expects to find stored for
            // the door variant.
            Assert.Equal(new[] { "12.50 x 40.25 x 12.5", "0 x 40.25" }, edge);
        }

        [Fact]
        public void ALineWithoutPrintShapeOrAGNDrawingGetsNoImageAndWithoutMoveItStays()
        {
            var save = new D365Save();
            // The image name is DEV_, then the sales id, the item and the config id. The company
            // is passed here as the sales id, so the name is unique to this test.
            string name = "DEV_" + save.Company + "_" + save.Item + "_CFG-0001.eps";
            // Every Yes in the line becomes No, after which no image may appear in either folder.
            new ConfigLine(XElement.Parse(Line(save).ToString().Replace(">Yes<", ">No<")), save.Company, false);
            Assert.False(File.Exists("Images\\" + name) || File.Exists("ImagesDest\\" + name));
            // ImageCopyOrMove is static, so it is turned off only around this one construction and
            // set back to true in finally. TheShapeImageIsWrittenAsEpsAndMovedToTheDestination
            // expects it to be true.
            ConfigLine.ImageCopyOrMove = false;
            try
            {
                new ConfigLine(Line(save), save.Company, false);
            }
            finally
            {
                ConfigLine.ImageCopyOrMove = true;
            }
            // With moving off, the image stays in the source Images folder.
            Assert.True(File.Exists("Images\\" + name));
        }

        [Fact]
        public void GetAppSettingBoolIsFalseForAValueThatIsNotABoolean()
        {
            // The ImageFolder setting does not hold a boolean, and the reader must give false for
            // it rather than throw.
            Assert.False(Parameters.Parameters.GetAppSettingBool("ImageFolder"));
            Assert.True(Parameters.Parameters.GetAppSettingBool("ImageCopyOrMove"));
        }
    }
}
