/*
 * Stand-in for the UI test library (Xamarin.UITest.dll) that test assemblies ship with. The real
 * library drives apps on devices and is not rebuilt. The console program only looks for a file of
 * that name beside the test assemblies and reads it with Mono.Cecil, so an empty assembly is enough
 * to try submit and asubmit.
 */
namespace Xamarin.UITest
{
}
