// Stand-in for the native Dokan headers' namespace (dokan), which the deep scanners import with a
// using directive but take nothing from.
namespace dokan
{
}
