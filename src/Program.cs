using System;
using System.Windows.Forms;

namespace just.ETW.viewers.EsfEditor
{
static class Program {

	//a path given as the first argument is opened at start
	[STAThread]
	static void Main(string[] args) {
		Application.EnableVisualStyles();
		Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
	}
}
}
