// Stand-in for NDesk.Options, which no package registry serves: its OptionSet hands the parsing
// to Mono.Options, the served successor with the same API.
namespace NDesk.Options
{
	public class OptionSet : Mono.Options.OptionSet
	{
	}
}
