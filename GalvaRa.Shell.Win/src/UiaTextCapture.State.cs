using System.Windows;
using System.Windows.Automation;

namespace GalvaRa.Shell.Win;
