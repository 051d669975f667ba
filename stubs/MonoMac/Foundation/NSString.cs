// Stands in for MonoMac.Foundation.NSString (the Objective-C string) of MonoMac.dll.
namespace MonoMac.Foundation
{
	public partial class NSString : NSObject
	{
		readonly string value;

		public NSString(string value) { this.value = value; }

		public override string ToString() { return value; }
	}
}
