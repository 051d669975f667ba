// Stands in for the MonoMac.CoreGraphics namespace of MonoMac.dll (imported by src/, no type used).
namespace MonoMac.CoreGraphics
{
	internal static class CGHost { }
}
