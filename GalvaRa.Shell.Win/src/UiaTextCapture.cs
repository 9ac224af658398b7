using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Windows.Automation;

namespace GalvaRa.Shell.Win;
