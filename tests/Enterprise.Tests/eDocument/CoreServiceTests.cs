using System;
using System.IO;
using System.Linq;
using eDocument.Core;
using eDocument.Core.Model;
using eDocument.Core.Services;
using eDocument.Core.Services.Service;
using Xunit;

namespace Enterprise.Tests.eDocument
{
    /// <summary>The eDocument stand-in's core server over its data folder (copied beside the assembly) and a fresh instance folder.</summary>
    public class CoreServiceTests : IDisposable
    {
        private static readonly string DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eDocumentData");
        private readonly string _instances = Path.Combine(Path.GetTempPath(), "edoc-instances-" + Guid.NewGuid().ToString("N"));
        private readonly CoreService _service;

        public CoreServiceTests()
        {
            _service = new CoreService(null, DataPath, _instances);
        }

        public void Dispose()
        {
            if (Directory.Exists(_instances)) Directory.Delete(_instances, true);
        }

        private Guid ConsumerId(string username)
        {
            return _service.GetConsumerContext(username).ConsumerContext.Consumer.ConsumerID;
        }

        [Fact]
        public void ServerVersionIsTheAssemblysInformationalVersion()
        {
            var response = _service.GetServerVersion();
            Assert.True(response.IsSuccess);
            Assert.Equal("4.2.0 (stand-in)", response.InformationalVersion);
        }

        [Fact]
        public void KnownConsumerIsFoundByUsernameInAnyCaseAndById()
        {
            var response = _service.GetConsumerContext("Demo");
            Assert.True(response.IsSuccess);
            var consumer = response.ConsumerContext.Consumer;
            Assert.Equal("demo", consumer.Username);
            Assert.Equal("Demo kommune", consumer.Name);
            Assert.Contains("se-NO", consumer.AvailableCultures);
            Assert.Equal("demo", _service.GetConsumerContext(consumer.ConsumerID).ConsumerContext.Consumer.Username);
        }

        [Fact]
        public void UnknownConsumerFailsWithTheCodeThePortalSendsToTheUnknownPage()
        {
            var response = _service.GetConsumerContext("finnesikke");
            Assert.False(response.IsSuccess);
            Assert.Equal("EDOCSERVER-38", response.ErrorCode);
            Assert.Null(response.ConsumerContext);
            Assert.False(string.IsNullOrEmpty(response.ErrorReference));

            var byId = _service.GetConsumerContext(Guid.NewGuid());
            Assert.False(byId.IsSuccess);
            Assert.Equal("EDOCSERVER-08", byId.ErrorCode);
        }

        [Fact]
        public void EachAnswerCarriesItsOwnCopyOfTheConsumer()
        {
            _service.GetConsumerContext("demo").ConsumerContext.Consumer.Vpn = "/changed.gif";
            Assert.Null(_service.GetConsumerContext("demo").ConsumerContext.Consumer.Vpn);
        }

        [Fact]
        public void TemplateByShortNameIsItsNewestVersionWithItsDefinition()
        {
            var response = _service.GetEDocumentTemplate("byggesak", "demo");
            Assert.True(response.IsSuccess);
            var template = response.eDocumentTemplate;
            Assert.Equal("byggesak", template.ShortName);
            Assert.Equal(2, template.VersionNumber);
            Assert.Equal("BYGG-01", template.FormID);
            var document = BinaryDeserializer.Deserialize(template.VersionBinary);
            Assert.Equal(new[] { "tiltakshaver", "tiltaket", "vedlegg" }, document.Sections.Select(s => s.SectionID));
        }

        [Fact]
        public void TemplateOfAnotherConsumerOrUnknownIsNotFound()
        {
            Assert.Equal("EDOCSERVER-05", _service.GetEDocumentTemplate("barnehage", "nordby").ErrorCode);
            Assert.True(_service.GetEDocumentTemplate("barnehage", (string)null).IsSuccess);
            Assert.False(_service.GetEDocumentTemplate("finnesikke").IsSuccess);
        }

        [Fact]
        public void TemplateByIdOfTheTemplateOrOfAVersion()
        {
            var byTemplate = _service.GetEDocumentTemplate(new Guid("7a1e0c52-0001-4d2b-9e3f-5a6b7c8d9e01"));
            Assert.Equal("byggesak", byTemplate.eDocumentTemplate.ShortName);
            Assert.Equal(2, byTemplate.eDocumentTemplate.VersionNumber);
            var byVersion = _service.GetEDocumentTemplate(new Guid("7a1e0c52-1001-4d2b-9e3f-5a6b7c8d9e01"));
            Assert.Equal(1, byVersion.eDocumentTemplate.VersionNumber);
            Assert.False(_service.GetEDocumentTemplate(Guid.NewGuid()).IsSuccess);
        }

        [Fact]
        public void ListsHoldWhatTheConsumerPublishesNow()
        {
            var nordby = ConsumerId("nordby");
            Assert.Equal(new[] { "byggesak", "tilbakemelding" }, _service.GetTemplates(nordby, Guid.Empty, false, true).Templates.Select(t => t.ShortName));
            Assert.Contains("parkering", _service.GetTemplates(nordby, Guid.Empty, false, false).Templates.Select(t => t.ShortName));
            Assert.Equal(new[] { "bygg" }, _service.GetCategories(nordby).Categories.Select(c => c.Code));

            var demo = ConsumerId("demo");
            var skole = _service.GetCategories(demo).Categories.Single(c => c.Code == "skole");
            Assert.Equal(new[] { "barnehage" }, _service.GetTemplates(demo, skole.eDocumentTemplateCategoryID, false, true).Templates.Select(t => t.ShortName));
            Assert.Equal(new[] { "tilbakemelding" }, _service.GetTemplates(demo, Guid.Empty, true, true).Templates.Select(t => t.ShortName));
            Assert.DoesNotContain(_service.GetCategories(demo).Categories, c => c.Code == "naering");
        }

        [Fact]
        public void InstanceIsFoundByItsIdAfterItIsSaved()
        {
            var model = new CoreModel();
            model.SetValue("SOKER_NAVN", null, "Kari");
            var data = System.Xml.Linq.XElement.Parse(model.ExtractXml(true, false, false).OuterXml);
            var saved = _service.Store.Save(new Instance { ShortName = "byggesak", UserId = "u1", ConsumerID = ConsumerId("demo") }, data);

            var response = _service.GetInstance(saved.InstanceID);
            Assert.True(response.IsSuccess);
            Assert.Equal(saved.ReferenceNumber, response.Instance.ReferenceNumber);
            Assert.Matches("^[A-Z]{6}$", response.Instance.ReferenceNumber);
            Assert.Equal("Kari", CoreModel.FromXml(_service.Store.LoadData(saved.ReferenceNumber)).GetValue("SOKER_NAVN", null));
            Assert.Equal("EDOCSERVER-21", _service.GetInstance(Guid.NewGuid()).ErrorCode);
        }

        [Fact]
        public void EveryTemplateDefinitionReads()
        {
            foreach (var shortName in new[] { "byggesak", "barnehage", "parkering", "tilbakemelding", "tilbakemelding-mobil", "startlan" })
            {
                var document = BinaryDeserializer.Deserialize(_service.GetEDocumentTemplate(shortName).eDocumentTemplate.VersionBinary);
                var iterator = new eDocumentIterator(document);
                Assert.True(iterator.MoveNext(new CoreModel()), shortName);
                Assert.NotEmpty(iterator.CurrentSection.Fields);
            }
        }
    }
}
