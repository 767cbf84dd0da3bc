/*
 * Declares the WPF application class; its constructor adds no startup work.
 */
using System.Windows;
using System.Windows.Threading;

namespace Dorneza
{
	public partial class App : Application
	{
		public App()
		{
		}
	}
}
