namespace GalvaRa.Shell.Win;
