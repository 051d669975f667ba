// Stands in for MonoMac.ObjCRuntime.Selector (an Objective-C method name) of MonoMac.dll.
namespace MonoMac.ObjCRuntime
{
	public class Selector
	{
		public Selector(string name) { Name = name; }

		public string Name { get; private set; }
	}
}
