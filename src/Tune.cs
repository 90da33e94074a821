using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Numerics;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;

namespace Ixnero {
// ============== App Tuner ==============
public class TuneItem
{
	public string Id;
	public string Name;
	public string Help;
	public string Warn;
	public bool Rec = true;          // marcado por padrão
	public bool NeedsClosed;         // só pode aplicar com o app fechado
	public Op Op;
	public OpState State = OpState.NA;
}
public class TuneApp
{
	public string Id;
	public string Name;
	public string Desc;
	public string Icon;
	public string Exe;               // caminho do executável (null = não instalado)
	public string Tip;               // dica quando ausente
	public string[] Procs = new string[0]; // nomes de processo
	public Func<string> FindExe = () => null;          // localiza o executável instalado
	public Func<IEnumerable<string>> CacheDirs = () => new string[0]; // pastas de cache
	public List<TuneItem> Items = new List<TuneItem>();
	public bool Installed { get { return !string.IsNullOrEmpty(Exe); } }
}
}
