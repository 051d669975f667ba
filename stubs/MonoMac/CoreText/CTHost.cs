// Stands in for the MonoMac.CoreText namespace of MonoMac.dll (imported by src/, no type used).
namespace MonoMac.CoreText
{
	internal static class CTHost { }
}
