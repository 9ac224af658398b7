using System.Windows;
using System.Windows.Interop;

namespace GalvaRa.Shell.Win;
