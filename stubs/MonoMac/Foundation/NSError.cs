// Stands in for MonoMac.Foundation.NSError (the macOS host's error object).
namespace MonoMac.Foundation
{
	public class NSError : NSObject
	{
		public NSError(string localizedDescription) { LocalizedDescription = localizedDescription; }

		public string LocalizedDescription { get; private set; }

		public override string ToString() { return LocalizedDescription; }
	}
}
