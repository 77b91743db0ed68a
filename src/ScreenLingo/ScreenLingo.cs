/*
 * Builds the settings dialog and declares the contracts and small types it and the rest of the
 * program share. The dialog copies the given settings into its controls, and the Ctrl/Alt key
 * handler and the reset button keep a pending shortcut in captured locals. Save builds a changed
 * copy of the settings and hands it to the caller's apply callback. That callback decides whether
 * the dialog closes. Below the dialog sit interfaces for capture, clipboard, OCR and translation,
 * along with the input-mode enum, the result records and Win32 constants.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenLingo {
/// <summary>
/// A null return from apply means the settings were accepted, so the dialog closes with
/// DialogResult.OK. Any other string is shown to the user and the dialog stays open for correction.
/// </summary>
sealed class SettingsForm : Form{public SettingsForm(AppSettings settings, Func<AppSettings,string?> apply){
 Ui.Style(this,"MelbeVan · 설정",new(440,490));FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
 // Eleven rows are indexed 0 to 10 in the Controls.Add calls below. Only row 9, the note, is
 // percent-sized, so it takes whatever height the fixed rows leave.
 var table=Ui.Stack(Ui.Fixed(27),Ui.Fixed(34),Ui.Fixed(27),Ui.Fixed(34),Ui.Fixed(27),
   Ui.Fixed(34),Ui.Fixed(27),Ui.Fixed(34),Ui.Fixed(32),new RowStyle(SizeType.Percent,100),Ui.Fixed(36));
 table.Padding=new Padding(16);
 table.Controls.Add(Ui.Label("현재 입력 방식 · 사용 동작에 따라 자동 전환",10,false),0,0);
 // The item order must match the InputMode values, because the selection is cast to and from the
 // enum in both directions.
 var mode=Ui.Combo();mode.Items.AddRange(new object[]{"사각형 선택","클립보드 자동 번역","실시간 영역 번역"});mode.SelectedIndex=(int)settings.Mode;
 table.Controls.Add(mode,0,1);table.Controls.Add(Ui.Label("번역 단축키",10,false),0,2);
 // The pending modifiers and key live only in these locals until Save, so closing without saving
 // discards a newly pressed shortcut.
 var mods=settings.Modifiers;var key=settings.Key;var shortcut=new TextBox{Text=settings.Shortcut,ReadOnly=true,Dock=DockStyle.Fill,BackColor=Color.White,AccessibleName="번역 단축키. 새 키 조합을 누르세요."};
 // Only combinations holding Ctrl or Alt are taken; Shift alone is only recorded alongside them.
 shortcut.KeyDown+=(_,e)=>{e.SuppressKeyPress=true;if((e.Control||e.Alt)&&HotkeyWindow.ValidKey(e.KeyCode)){mods=(e.Alt?WinInput.MOD_ALT:0)|(e.Control?WinInput.MOD_CONTROL:0)|(e.Shift?WinInput.MOD_SHIFT:0);key=(uint)e.KeyCode;shortcut.Text=HotkeyWindow.Format(mods,key);}};
 // The second column is a fixed 80 pixels for the reset button, and the text box fills the rest.
 var shortcuts=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};
 shortcuts.ColumnStyles.Add(new(SizeType.Percent,100));shortcuts.ColumnStyles.Add(new(SizeType.Absolute,80));
 var reset=Ui.Button("기본값",false);reset.MinimumSize=Size.Empty;reset.AutoSize=false;reset.Dock=DockStyle.Fill;reset.Padding=Padding.Empty;reset.Margin=new Padding(6,0,0,0);
 // The default is the Ctrl+Alt+` named in the note below.
 reset.Click+=(_,_)=>{mods=WinInput.MOD_CONTROL|WinInput.MOD_ALT;key=(uint)Keys.Oemtilde;shortcut.Text=HotkeyWindow.Format(mods,key);};
 shortcuts.Controls.Add(shortcut,0,0);shortcuts.Controls.Add(reset,1,0);table.Controls.Add(shortcuts,0,3);
 table.Controls.Add(Ui.Label("기본 출발 언어",10,false),0,4);var source=Ui.Languages(Language.Sources,settings.Source);table.Controls.Add(source,0,5);
 table.Controls.Add(Ui.Label("기본 도착 언어",10,false),0,6);var target=Ui.Languages(Language.Targets,settings.Target);table.Controls.Add(target,0,7);
 var startup=new CheckBox{Text="Windows 로그인 시 실행",Checked=settings.StartWithWindows,AutoSize=true,Dock=DockStyle.Fill};
 table.Controls.Add(startup,0,8);
 var note=Ui.Label("단축키는 항상 사각형 선택을 시작합니다. 새로 복사한 텍스트는 Google로 자동 전송됩니다. 복사 중지로 멈출 수 있습니다.\n\n기본 단축키: Ctrl+Alt+` (Esc 아래 키). 입력 칸에서 다른 조합으로 변경할 수 있습니다.",10,false);
 note.Font=Ui.Font(9,false);note.ForeColor=Ui.Muted;note.AutoSize=false;table.Controls.Add(note,0,9);
 var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Margin=Padding.Empty};
 var save=Ui.Button("저장",true);var close=Ui.Button("닫기",false);
 var about=Ui.Button("앱 정보",false);about.Click+=(_,_)=>{using var dialog=new AboutForm();dialog.ShowDialog(this);};
 actions.Controls.AddRange(new Control[]{save,close,about});table.Controls.Add(actions,0,10);Controls.Add(table);
 // The `with` expression keeps every field the dialog does not edit. For example, selecting
 // Ctrl+Shift stores Modifiers 2|4=6, and selecting index 1 stores InputMode.Clipboard.
 save.Click+=(_,_)=>{var next=settings with{Mode=(InputMode)mode.SelectedIndex,Source=((Language)source.SelectedItem!).Code,Target=((Language)target.SelectedItem!).Code,Modifiers=mods,Key=key,StartWithWindows=startup.Checked};var error=apply(next);
  if(error!=null)MessageBox.Show(this,error,"설정 확인",MessageBoxButtons.OK,MessageBoxIcon.Information);else{DialogResult=DialogResult.OK;Close();}};
 // Setting CancelButton makes Esc close the dialog without calling apply.
 close.Click+=(_,_)=>Close();CancelButton=close;
}}
}

namespace ScreenLingo {
public interface IScreenCapture{Bitmap Capture(Rectangle bounds);}
interface IClipboardReader{uint Sequence{get;}bool OwnedByApp{get;}string? ReadText();}
public interface IOcrService{Task<OcrResult> RecognizeAsync(Bitmap image,string source,CancellationToken token);}
public interface ITranslationService{Task<Translation> TranslateAsync(string text,string source,string target,CancellationToken token);}
/// <summary>
/// The explicit values are the combo indices used in the settings dialog.
/// </summary>
public enum InputMode{Area=0,Clipboard=1,Live=2}
/// <summary>An error whose message is written for the user and shown as it is.</summary>
public sealed class UserError(string message) : Exception(message){}
/// <summary>
/// DetectedLanguage carries the language the service detected alongside the translated text.
/// </summary>
public sealed record Translation(string Text,string DetectedLanguage);
public sealed record OcrResult(string Text,float Confidence);
/// <summary>Win32 values; the modifier bits Alt=1, Ctrl=2, Shift=4 are also what settings store.</summary>
static class WinInput{public const uint MOD_ALT=1,MOD_CONTROL=2,MOD_SHIFT=4,MOD_NOREPEAT=0x4000;public const int WM_HOTKEY=0x0312,WM_CLIPBOARDUPDATE=0x031D;}
}
