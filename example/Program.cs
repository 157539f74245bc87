using System;
using System.Windows;

namespace be.cyladex.rtfeditor.example
{
	/// <summary>
	/// A host for the RtfEditor: shows the RTF file named on the command line and saves back to it.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			Window window = new Window();
			RtfEditor editor = new RtfEditor();
			editor.Title = args[0];
			editor.onCloseClicked += window.Close;
			editor.OpenFile(args[0]);
			window.Content = editor;
			new Application().Run(window);
		}
	}
}
