using System.Collections;
using System.Collections.Generic;
using System.Xml;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using Xunit;

namespace MelbeMex.Tests.Sys
{
	/// <summary>
	/// Tests in this collection share the static ServicesList stack, so xUnit runs them one after
	/// another rather than in parallel.
	/// </summary>
	[Collection("ServicesList")]
	public class ConfigTests
	{
		static XmlNode Xml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		[Fact]
		public void ConfigCreatesTypedSectionsAndReadsPlainOnes()
		{
			XmlDocument doc = new XmlDocument();
			// List names a type to build its section from, while Plain has no type and stays a
			// generic section.
			doc.LoadXml("<root><App><List type='MelbeMex.Sys.KeyedList, MelbeMex.Sys'><add key='a' value='1'/></List><Plain x='2'/></App></root>");
			Config config = new Config(doc);

			Assert.Equal(new[] { "List", "Plain" }, config.GetSectionNames("App"));
			Assert.Equal("1", ((KeyedList)config.GetSection("App/List"))["a"]);
			// The int default makes the stored text "2" come back as the number 2.
			Assert.Equal(2, ((IConfigSection)config.GetSection("App/Plain"))["x", 0]);
			// A missing section yields null, and a missing parent yields an empty name list,
			// rather than an exception.
			Assert.Null(config.GetSection("App/None"));
			Assert.Empty(config.GetSectionNames("None"));
		}

		[Fact]
		public void ServicesListLoadsServicesAndProvidersAndRunsThem()
		{
			string type = typeof(TestService).AssemblyQualifiedName;
			// P2 and Broken name types that do not resolve, and the asserts expect them to be
			// skipped while Svc and P1 still load.
			IConfigSection shell = new ConfigurationSection(Xml(
				"<section key='Services'><section key='Svc'><add key='ClassName' value='" + type + "'/>" +
				"<section key='Providers'><section key='P1'><add key='ClassName' value='" + typeof(TestProvider).AssemblyQualifiedName + "'/></section>" +
				"<section key='P2'><add key='ClassName' value='No.Such.Type'/></section></section></section>" +
				"<section key='Broken'><add key='ClassName' value='No.Such.Type'/></section></section>"));

			// The Pop in finally leaves the static stack as it was found, even when an assertion
			// fails.
			ServicesList.Push(new ServicesList());
			try
			{
				ServicesList list = ServicesList.InitialiseFromConfig(shell);
				// Start has to run providers as well as services, since both test types are
				// IRunnable and both must report Ran.
				list.Start();

				TestService service = (TestService)list["Svc"];
				Assert.Equal(1, list.Count);
				Assert.Equal("Svc", service.Name);
				Assert.True(service.Ran);
				TestProvider provider = Assert.Single(service.Providers) as TestProvider;
				Assert.Equal("P1", provider.Name);
				Assert.True(provider.Ran);
			}
			finally
			{
				ServicesList.Pop();
			}
		}

		public class TestService : IService, IRunnable
		{
			public ProviderCollection Providers = new ProviderCollection();
			public bool Ran;
			public string Name { get; private set; }
			public void Initialise(string name, IConfigSection configSection) { Name = name; }
			public void AddProvider(IProvider provider) { Providers.Add(provider); }
			public void Run() { Ran = true; }
			public void Dispose() { }
			public string VersionNumber { get { return "1.0"; } }
			public int MajorNumber { get { return 1; } }
			public int MinorNumber { get { return 0; } }
			public System.DateTime Date { get { return System.DateTime.MinValue; } }
			public IEnumerator GetEnumerator() { return Providers.GetEnumerator(); }
		}

		public class TestProvider : IProvider, IRunnable
		{
			public bool Ran;
			public string Name { get; private set; }
			public string Description { get { return "test"; } }
			public void Initialise(string name, IConfigSection configSection) { Name = name; }
			public void Run() { Ran = true; }
			public void Dispose() { }
		}
	}
}
