/*
 * Checks how PowershellUtilities.GetParameterArrayFromString splits one command-line string into
 * parameters, each with a Name and a Value. The cases show the parsing rules: a dash word names a
 * parameter and the next token is its value; comma-joined tokens become a string array; a name
 * with no value becomes true; quotes keep spaces and commas inside one value; a leading bare word
 * gets a null name.
 */
using System.Linq;
using EvveVex.Executive.Base;
using Xunit;

namespace EvveVex.Tests
{
	public class PowershellUtilitiesTests
	{
		// Job 5: named values, a list and a switch.
		[Fact]
		public void ParsesNamesValuesListsAndSwitches()
		{
			var parameters = PowershellUtilities.GetParameterArrayFromString("-Name pool1 -Servers a,b -Force");

			Assert.Equal(new[] { "Name", "Servers", "Force" }, parameters.Select(p => p.Name));
			Assert.Equal("pool1", parameters[0].Value);
			Assert.Equal(new[] { "a", "b" }, parameters[1].Value);
			// Force is last, so no value follows it and it is read as a switch whose value is the
			// boolean true.
			Assert.Equal(true, parameters[2].Value);
		}

		[Fact]
		public void QuotesKeepSpacesAndCommasInOneValue()
		{
			// The dash sits inside quotes here, yet "Path" is still read as a name, without its
			// quotes or dash.
			var parameters = PowershellUtilities.GetParameterArrayFromString("\"-Path\" \"C:\\My Pool\" -Label \"a,b\"");

			Assert.Equal("Path", parameters[0].Name);
			Assert.Equal("C:\\My Pool", parameters[0].Value);
			Assert.Equal("a,b", parameters[1].Value);
		}

		[Fact]
		public void ListsContinueAcrossSpacesAroundCommas()
		{
			// Spaces on either side of a comma do not end the list, but the double space before
			// -Last does, so only two parameters come back.
			var parameters = PowershellUtilities.GetParameterArrayFromString("-List a, b ,c  -Last x");

			Assert.Equal(new[] { "a", "b", "c" }, parameters[0].Value);
			Assert.Equal("x", parameters[1].Value);
			Assert.Equal(2, parameters.Length);
		}

		[Fact]
		public void LeadingBareValueIsPositional()
		{
			var parameters = PowershellUtilities.GetParameterArrayFromString("Get-Thing -Id 7");

			Assert.Null(parameters[0].Name);
			Assert.Equal("Get-Thing", parameters[0].Value);
			Assert.Equal("Id", parameters[1].Name);
		}
	}
}
