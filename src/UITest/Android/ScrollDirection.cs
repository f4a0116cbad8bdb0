/*
 * Enumerates the four scroll directions: up, down, left and right.
 */
using System.Diagnostics.CodeAnalysis;

namespace Xamarin.UITest.Android
{
	internal enum ScrollDirection
	{
		Up,
		Down,
		Left,
		Right
	}
}
