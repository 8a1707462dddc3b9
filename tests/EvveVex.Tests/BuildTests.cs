using Xunit;

namespace EvveVex.Tests
{
	public class BuildTests
	{
		[Fact]
		public void ExtensionMethodsAssemblyLoads()
		{
			Assert.NotNull(typeof(EvveVex.Executive.ExtensionMethods).Assembly);
		}
	}
}
