/*
 * Prints plain text on Windows through the system print dialog and the GDI device context it
 * returns. The text is word-wrapped and drawn line by line onto pages. The title leads the text,
 * followed by a blank line. The dialog, document, font and context are released in a single
 * finally block.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Torterix.Core;

namespace Torterix.Desktop;

internal static class NativePrinting {
 /// <summary>
 /// Both structs are passed by reference to native calls. Their field order and types make up the
 /// native layout, so reordering or retyping a field corrupts the call.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private struct DocInfo {public int Size;public string Name;public string?Output,DataType;public uint Type;}
 private struct PrintDialog {public uint Size;public nint Owner,DevMode,DevNames,DC;public uint Flags;public ushort From,To,Min,Max,Copies;public nint Instance,Custom,PrintHook,SetupHook,PrintTemplate,SetupTemplate,PrintTemplateHandle,SetupTemplateHandle;}
 [DllImport("comdlg32.dll",CharSet=CharSet.Unicode)]private static extern bool PrintDlgW(ref PrintDialog dialog);
 [DllImport("gdi32.dll",CharSet=CharSet.Unicode)]private static extern int StartDocW(nint dc,ref DocInfo info);
 [DllImport("gdi32.dll")]private static extern int StartPage(nint dc);
 [DllImport("gdi32.dll")]private static extern int EndPage(nint dc);
 [DllImport("gdi32.dll")]private static extern int EndDoc(nint dc);
 [DllImport("gdi32.dll")]private static extern int AbortDoc(nint dc);
 [DllImport("gdi32.dll")]private static extern bool DeleteDC(nint dc);
 [DllImport("gdi32.dll")]private static extern int GetDeviceCaps(nint dc,int index);
 [DllImport("gdi32.dll",CharSet=CharSet.Unicode)]private static extern bool TextOutW(nint dc,int x,int y,string text,int length);
 [DllImport("gdi32.dll",CharSet=CharSet.Unicode)]private static extern nint CreateFontW(int height,int width,int escapement,int orientation,int weight,uint italic,uint underline,uint strike,uint charset,uint output,uint clip,uint quality,uint pitch,string face);
 [DllImport("gdi32.dll")]private static extern nint SelectObject(nint dc,nint obj);
 [DllImport("gdi32.dll")]private static extern bool DeleteObject(nint obj);
 [DllImport("kernel32.dll")]private static extern nint GlobalFree(nint memory);
 /// <summary>
 /// Carriage returns are dropped and the text is split on newlines, so each blank line yields an
 /// empty row. A long line breaks at the last space at or before columns. If that space falls
 /// before columns/2, or there is none, the line is cut hard at columns. Example: with columns 10,
 /// "hello world again" gives "hello", then "world", then "again".
 /// </summary>
 public static IEnumerable<string>Wrap(string text,int columns){foreach(var source in text.Replace("\r","").Split('\n')) {var remaining=source;while(remaining.Length>columns) {var cut=remaining.LastIndexOf(' ',Math.Min(columns,remaining.Length-1));if(cut<columns/2)cut=columns;yield return remaining[..cut];remaining=remaining[cut..].TrimStart();}yield return remaining;}}
 /// <summary>
 /// A cancelled dialog returns without printing. Margin, line step and font height are fractions of
 /// dpiX. The column count divides the printable width by 0.065·dpiX, with a floor of 20. For
 /// example, dpiX 600 and width 4800 give (4800−600)/39 = 107 columns. A new page starts once
 /// y+line would pass page−margin. The started flag is cleared only after EndDoc, so any exception
 /// aborts the document. DevMode and DevNames from the dialog are freed whenever set.
 /// </summary>
 public static void Print(Window owner,string title,string text){var d=new PrintDialog{Size=(uint)Marshal.SizeOf<PrintDialog>(),Owner=owner.TryGetPlatformHandle()?.Handle??0,Flags=0x0004|0x0008|0x0100|0x00040000,Min=1,Max=ushort.MaxValue,Copies=1};if(!PrintDlgW(ref d))return;var dc=d.DC;nint font=0;var started=false;try{var dpiX=GetDeviceCaps(dc,90);var width=GetDeviceCaps(dc,8);var page=GetDeviceCaps(dc,10);var margin=dpiX/2;var line=(int)(dpiX*.2);font=CreateFontW(-(int)(dpiX*.12),0,0,0,400,0,0,0,1,0,0,5,0,"Segoe UI");SelectObject(dc,font);var info=new DocInfo{Size=Marshal.SizeOf<DocInfo>(),Name=title};if(StartDocW(dc,ref info)<=0)throw new IOException(Localization.T("The printer did not start the document."));started=true;StartPage(dc);var y=margin;foreach(var row in Wrap(title+"\n\n"+text,Math.Max(20,(width-margin*2)/(int)Math.Max(1,dpiX*.065)))){if(y+line>page-margin){EndPage(dc);StartPage(dc);y=margin;}TextOutW(dc,margin,y,row,row.Length);y+=line;}EndPage(dc);EndDoc(dc);started=false;}finally{if(started)AbortDoc(dc);if(font!=0)DeleteObject(font);DeleteDC(dc);if(d.DevMode!=0)GlobalFree(d.DevMode);if(d.DevNames!=0)GlobalFree(d.DevNames);}}}
