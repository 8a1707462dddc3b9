// Stand-in for PowerShell's System.Management.Automation (no served package runs on net48 under
// Mono): only the CommandParameter members the project calls.
namespace System.Management.Automation.Runspaces
{
	public sealed class CommandParameter
	{
		public CommandParameter(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }

		public object Value { get; }
	}
}
