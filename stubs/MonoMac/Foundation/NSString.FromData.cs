// Stands in for MonoMac.Foundation.NSString.FromData (decoding the macOS host's data objects).
using System.Text;

namespace MonoMac.Foundation
{
	public enum NSStringEncoding : ulong
	{
		UTF8 = 4,
	}

	public partial class NSString
	{
		public static NSString FromData(NSData data, NSStringEncoding encoding)
		{
			return new NSString(Encoding.UTF8.GetString(data.Bytes));
		}
	}
}
