/*
 * Declares an internal class that has no members.
 */
using Claunia.PropertyList;
using NortaRo;
using DokanNet;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
namespace NortaRo
{
	internal class DeepMOV_Helper
	{
	}
}
