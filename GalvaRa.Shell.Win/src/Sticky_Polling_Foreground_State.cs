using System.Windows;

namespace GalvaRa.Shell.Win;
