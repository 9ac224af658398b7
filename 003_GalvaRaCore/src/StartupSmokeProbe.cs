namespace GalvaRa.Core;
