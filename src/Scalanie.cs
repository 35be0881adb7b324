/*
 * Loads vCard books into records, lets a dialog choose merged field values, and writes the
 * combined book back. AddressBook.Open feeds lines through CardProperty.Read into BookRecords,
 * whose Decode fills a six-value Original snapshot, and MergeDialog builds a Contact from the
 * chosen values. BookExport.Save groups review rows by their final merge target; for each group it
 * either rewrites the anchor card's changed properties or copies its cards raw. Untouched
 * properties always travel as their source Raw text. The result goes to a same-folder temp file
 * and replaces the target under a per-path mutex, but only if the file's hash still matches the
 * one taken at load.
 */
using System;
using System.Collections.Generic;
using System.IO;using System.Linq;
using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;using System.Windows.Controls;
namespace Wizytownik{
 /// <summary>
 /// Setting Picked raises Changed only once a handler is attached, and object initializers set
 /// Picked before Changed is wired, so building the list does not trigger one preview per row.
 /// </summary>
 public sealed class MergeChoice{bool picked;internal Action Changed;public ReviewRow Row{get;set;}public bool Picked{get{return picked;}set{picked=value;if(Changed!=null)Changed();}}}
 /// <summary>
 /// Wraps a window loaded from the embedded Merge.xaml; the caller reads Selected and Result after
 /// DialogResult becomes true.
 /// </summary>
 internal sealed class MergeDialog{
  internal readonly Window Window;readonly ComboBox[] fields;internal List<ReviewRow> Selected;internal Contact Result;
  internal MergeDialog(Window owner,List<DuplicateGroup> groups,ReviewRow preferred){
   using(var s=typeof(Editor).Assembly.GetManifestResourceStream("Merge.xaml")){Window=(Window)System.Windows.Markup.XamlReader.Load(s);}
   Window.Owner=owner;
   // The combo order must match the index order of Contact.Fields, because Preview fills combo i
   // from Fields[i] and ReadResult hands the texts back in this order.
   fields=new[]{"First","Last","Company","Phone","Address","Email"}.Select(n=>Get<ComboBox>(n)).ToArray();
   var pick=Get<ComboBox>("GroupPicker");pick.ItemsSource=groups;pick.SelectionChanged+=delegate{
    var g=pick.SelectedItem as DuplicateGroup;if(g==null)return;
    var rs=g.Rows.Select(r=>new MergeChoice{Row=r,Picked=r.Include}).ToList();
    Get<DataGrid>("Choices").ItemsSource=rs;
    foreach(var r in rs)r.Changed=Preview;
    Preview();
   };
   // Assigning SelectedItem fires the handler above, so Preview has filled Selected before Apply
   // can be clicked; First throws when groups is empty.
   pick.SelectedItem=groups.FirstOrDefault(g=>g.Rows.Contains(preferred))??groups.First();
   Get<Button>("ApplyMerge").Click+=delegate{
    // Apply does nothing with fewer than two picked rows, matching the button state set in
    // Preview.
    if(Selected.Count<2)return;
    Result=ReadResult();
    if(!Result.Fields.Any(v=>v.Length>0)){MessageBox.Show(Window,"Uzupełnij co najmniej jedno pole kontaktu.","Scalanie duplikatów");fields[0].Focus();return;}
    Window.DialogResult=true;
  };
 }
  T Get<T>(string name) where T:class{return (T)Window.FindName(name);}
  internal Contact ReadResult(){return Contact.FromFields(fields.Select(f=>f.Text.Trim()).ToArray());}
  void Preview(){
   // Recomputed on every tick change: the picked rows feed both the suggestion and the value
   // lists.
   Selected=Get<DataGrid>("Choices").Items.Cast<MergeChoice>().Where(c=>c.Picked).Select(c=>c.Row).ToList();
   var suggestion=DuplicateFinder.Suggest(Selected).Fields;
   for(int i=0;i<fields.Length;i++){
    var values=Selected.Select(r=>r.Data.Fields[i]).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    // The suggestion is put first when the list does not already hold exactly that text, and it
    // becomes the combo's starting text.
    if(suggestion[i].Length>0&&!values.Contains(suggestion[i]))values.Insert(0,suggestion[i]);
    fields[i].ItemsSource=values;fields[i].Text=suggestion[i];
   }
   Get<Button>("ApplyMerge").IsEnabled=Selected.Count>=2;
  }
 }
 internal sealed class CardProperty{
  /// <summary>
  /// Group is the prefix before a dot in the property name only: "item1.TEL;TYPE=cell" gives
  /// "item1", while "TEL;X=a.b" gives "" because the dot follows a semicolon.
  /// </summary>
  internal string Name,Header,Raw,Value;internal string Group{get{int dot=Header.IndexOf('.'),semi=Header.IndexOf(';');return dot<0||(semi>=0&&dot>=semi)?"":Header.Substring(0,dot);}}
  /// <summary>
  /// Reads one property starting at lines[index] and leaves index on the first line it did not
  /// consume, so the caller's loop continues from there.
  /// </summary>
  internal static CardProperty Read(string[] lines,ref int index){
   string line=lines[index];bool quoted=false;int colon=0;
   // A colon inside double quotes belongs to a parameter value, so the first unquoted colon ends
   // the header; no colon, or one at position 0, is an error reported with a 1-based line number.
   for(;colon<line.Length;colon++){if(line[colon]=='"')quoted=!quoted;if(line[colon]==':'&&!quoted)break;}
   if(colon==0||colon==line.Length)throw new InvalidDataException("Niepoprawne pole VCF w wierszu "+(index+1)+".");
   var p=new CardProperty{Header=line.Substring(0,colon)};
   // "item1.email;type=INTERNET" yields the name "EMAIL".
   p.Name=p.Header.Split(';')[0].Split('.').Last().ToUpperInvariant();
   bool qp=Regex.IsMatch(p.Header,";ENCODING=\"?QUOTED-PRINTABLE\"?(;|$)",RegexOptions.IgnoreCase),b64=Regex.IsMatch(p.Header,";ENCODING=\"?(BASE64|B)\"?(;|$)",RegexOptions.IgnoreCase);
   var raw=new StringBuilder(line.Substring(colon+1));int start=index++;
   while(index<lines.Length){
    string next=lines[index];bool folded=next.StartsWith(" ")||next.StartsWith("\t");
    // A quoted-printable value ending in "=" has a soft break: the "=" is dropped and the next
    // line joins even if it is not indented, unless that line is END:VCARD. Otherwise the property
    // ends at a non-indented line, except that a base64 value continues on non-empty lines with no
    // colon. Folded lines lose their one leading space or tab.
    if(qp&&raw.Length>0&&raw[raw.Length-1]=='='&&!next.Equals("END:VCARD",StringComparison.OrdinalIgnoreCase))raw.Length-=1;
    else if(!folded&&(!b64||next.Length==0||next.IndexOf(':')>=0))break;
    raw.Append(folded?next.Substring(1):next);index++;
   }
   // Raw keeps the exact source lines so untouched properties are written back unchanged.
   p.Raw=String.Join("\r\n",lines,start,index-start);p.Value=raw.ToString();
   if(qp){
    var charset=Regex.Match(p.Header,";CHARSET=\"?([^;\" ]+)",RegexOptions.IgnoreCase);
    var encoding=Encoding.GetEncoding(charset.Success?charset.Groups[1].Value:"UTF-8",EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback);
    // Each run of consecutive =XX escapes is decoded as one byte block, so a multi-byte character
    // spread over several escapes comes out whole; bytes invalid for the charset throw because of
    // the exception fallbacks.
    p.Value=Regex.Replace(p.Value,"(?:=[A-Fa-f0-9]{2})+",m=>{var bytes=new byte[m.Length/3];for(int i=0;i<bytes.Length;i++)bytes[i]=Convert.ToByte(m.Value.Substring(i*3+1,2),16);return encoding.GetString(bytes);});
   }
   return p;
  }
  /// <summary>
  /// Splits on unescaped semicolons and removes backslash escapes, with \n or \N becoming a
  /// newline: "Doe;Ann\;B" gives ["Doe", "Ann;B"]. The result always has at least one element, and
  /// a trailing lone backslash stays literal.
  /// </summary>
  internal static string[] Components(string value){
   var parts=new List<string>();var sb=new StringBuilder();
   for(int i=0;i<value.Length;i++){
    char c=value[i];
    if(c=='\\'&&i+1<value.Length){c=value[++i];sb.Append(c=='n'||c=='N'?'\n':c);}
    else if(c==';'){parts.Add(sb.ToString());sb.Clear();}
    else sb.Append(c);
   }
   parts.Add(sb.ToString());return parts.ToArray();
  }
  internal string Plain{get{return String.Join(";",Components(Value));}}
  /// <summary>
  /// Strips URI forms: "tel:+1-555-0100;ext=12" becomes "+1-555-0100 wew. 12", and "mailto:"
  /// addresses are percent-decoded.
  /// </summary>
  internal string Endpoint(){
   string text=Plain.Trim();
   if(Name=="EMAIL"&&text.StartsWith("mailto:",StringComparison.OrdinalIgnoreCase))return Uri.UnescapeDataString(text.Substring(7));
   if(Name=="TEL"&&text.StartsWith("tel:",StringComparison.OrdinalIgnoreCase))return Regex.Replace(Uri.UnescapeDataString(text.Substring(4)),";ext=(\\d+)"," wew. $1",RegexOptions.IgnoreCase);
   return text;
  }
  /// <summary>
  /// CHARSET and ENCODING parameters are removed because the new value is written as plain escaped
  /// text; the group, the name and all other parameters stay.
  /// </summary>
  internal string Updated(string encodedValue){
   string header=Regex.Replace(Header,";(?:CHARSET|ENCODING)=(?:\"[^\"]*\"|[^;]*)","",RegexOptions.IgnoreCase);
   return VCardFile.Fold(header+":"+encodedValue);
  }
 }
 internal sealed class BookRecord{
  internal readonly List<CardProperty> Properties=new List<CardProperty>();
  internal string[] Original;internal string Version;
  internal CardProperty First(string key){return Properties.FirstOrDefault(p=>p.Name==key);}
  /// <summary>
  /// A missing property or a short value is padded with empty strings up to length; longer values
  /// are returned whole.
  /// </summary>
  internal string[] Parts(string key,int length){var p=First(key);var v=p==null?new string[0]:CardProperty.Components(p.Value);return v.Concat(Enumerable.Repeat("",Math.Max(0,length-v.Length))).ToArray();}
  internal void Decode(){
   var version=First("VERSION");Version=version==null?"":version.Value;
   // A card needs exactly one VERSION, and its value must be 2.1, 3.0 or 4.0.
   if(Properties.Count(p=>p.Name=="VERSION")!=1||!new[]{"2.1","3.0","4.0"}.Contains(Version))throw new InvalidDataException("Obsługiwane wersje vCard to 2.1, 3.0 i 4.0.");
   string[] n=Parts("N",5),adr=Parts("ADR",7);string company=Parts("ORG",1)[0];
   string first=n[1],last=n[0];
   // When both N slots are empty, FN fills the name unless it only repeats the organisation.
   if(first.Length==0&&last.Length==0&&First("FN")!=null&&First("FN").Plain!=company)first=First("FN").Plain;
   // city joins ADR components 5 and 3, and the address keeps only the non-empty parts in the
   // order 0, 1, 2, city, 4, 6, separated by commas.
   string city=(adr[5]+" "+adr[3]).Trim();
   // Original is the snapshot Render compares against to decide which properties to rewrite; TEL
   // and EMAIL collect every occurrence, joined by ", ".
   Original=new[]{first,last,company,Endpoints("TEL"),String.Join(", ",new[]{adr[0],adr[1],adr[2],city,adr[4],adr[6]}.Where(s=>s.Length>0)),Endpoints("EMAIL")};
  }
  string Endpoints(string key){return String.Join(", ",Properties.Where(p=>p.Name==key).Select(p=>p.Endpoint()));}
 }
 internal sealed class AddressBook{
  internal string Path;internal string Fingerprint;internal readonly List<BookRecord> Records=new List<BookRecord>();
  /// <summary>
  /// Base64 SHA-256 of the stream from its current position; it serves both as the load fingerprint
  /// and as the source of the save mutex name.
  /// </summary>
  internal static string Hash(Stream stream){using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(stream));}
  internal static AddressBook Open(string path){
   byte[] bytes=File.ReadAllBytes(path);var book=new AddressBook{Path=System.IO.Path.GetFullPath(path)};string text;
   // The fingerprint covers the exact file bytes; decoding is strict UTF-8 (invalid bytes throw)
   // with BOM detection.
   using(var stream=new MemoryStream(bytes)){book.Fingerprint=Hash(stream);stream.Position=0;using(var reader=new StreamReader(stream,new UTF8Encoding(false,true),true))text=reader.ReadToEnd();}
   string[] lines=Regex.Split(text,@"\r\n|\n|\r");BookRecord record=null;
   int i=0;
   while(i<lines.Length){
    string line=lines[i];
    // Blank lines are skipped, BEGIN opens a card only when none is open, END closes only an open
    // one, and any other line inside a card is a property; a nested BEGIN or text outside a card
    // is an error.
    if(String.IsNullOrWhiteSpace(line))i++;
    else if(String.Equals(line,"BEGIN:VCARD",StringComparison.OrdinalIgnoreCase)&&record==null){record=new BookRecord();i++;}
    else if(String.Equals(line,"END:VCARD",StringComparison.OrdinalIgnoreCase)&&record!=null){record.Decode();book.Records.Add(record);record=null;i++;}
    else if(record!=null&&!String.Equals(line,"BEGIN:VCARD",StringComparison.OrdinalIgnoreCase))record.Properties.Add(CardProperty.Read(lines,ref i));
    else throw new InvalidDataException("Niepoprawna granica kontaktu w wierszu "+(i+1)+".");
   }
   // A file that ends inside a card or holds no card at all is rejected.
   if(record!=null||book.Records.Count==0)throw new InvalidDataException("Plik nie zawiera kompletnej książki vCard.");
   return book;
  }
 }
 internal static class BookExport{
  static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
  static string Wrap(IEnumerable<string> lines){return "BEGIN:VCARD\r\n"+String.Join("\r\n",lines)+"\r\nEND:VCARD\r\n";}
  /// <summary>
  /// lines holds one entry per anchor property at the same index, so an existing property is
  /// replaced in place and a missing one is appended after them.
  /// </summary>
  static void Set(List<string> lines,BookRecord source,string key,string value){
   var p=source.First(key);
   if(p==null){lines.Add(VCardFile.Fold(key+":"+value));return;}
   lines[source.Properties.IndexOf(p)]=p.Updated(value);
  }
  static string ComponentValue(string[] parts){return String.Join(";",parts.Select(VCardFile.Escape));}
  /// <summary>
  /// Grouped properties from secondary cards get a "wiz{n}-" prefix on their raw text, so
  /// "item1.TEL:..." from card 2 becomes "wiz2-item1.TEL:...", which keeps group names from
  /// different cards apart.
  /// </summary>
  static string Renamed(CardProperty p,int sourceIndex){return sourceIndex==0||p.Group.Length==0?p.Raw:"wiz"+sourceIndex+"-"+p.Raw;}
  /// <summary>
  /// Rebuilds TEL or EMAIL lines from the chosen field text, comparing values by PhoneKey or
  /// MailKey, or by the raw text when the key is null. Each chosen value is kept once: an anchor
  /// property that is not kept is nulled in place, a secondary card's match is appended with its
  /// own parameters, and chosen values with no matching property are appended as new lines.
  /// </summary>
  static void Endpoints(List<string> lines,List<BookRecord> records,string key,string field){
   var anchor=records[0];var list=new List<string>(VCardFile.Entries(field));
   Func<string,string> normalize=key=="TEL"?DuplicateFinder.PhoneKey:DuplicateFinder.MailKey;
   var added=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   var values=new HashSet<string>(list.Select(s=>normalize(s)??s),StringComparer.OrdinalIgnoreCase);
   for(int rec=0;rec<records.Count;rec++){
    foreach(var p in records[rec].Properties.Where(prop=>prop.Name==key)){
     string value=normalize(p.Endpoint())??p.Endpoint();
     // added.Add fails for a value already kept, so a later duplicate anywhere is dropped.
     bool copy=values.Contains(value)&&added.Add(value);
     if(rec==0&&!copy)lines[anchor.Properties.IndexOf(p)]=null;
     if(rec>0&&copy)lines.Add(Renamed(p,rec));
    }
   }
   // In vCard 4.0 TEL defaults to a URI value, so free-text numbers get VALUE=text.
   foreach(var value in list)if(added.Add(normalize(value)??value))lines.Add(VCardFile.Fold((key=="TEL"&&anchor.Version=="4.0"?"TEL;VALUE=text":key)+":"+VCardFile.Escape(value)));
  }
  static string Render(Contact data,List<BookRecord> records,string version){
   // With no source card a fresh card comes from VCardFile.Serialize; its VERSION:3.0 line is
   // switched to the target version, and for 4.0 the work phone is marked as text.
   if(records.Count==0)
   {
    string card=Utf8.GetString(VCardFile.Serialize(data));
    if(version=="4.0")card=card.Replace("\r\nTEL;TYPE=WORK:","\r\nTEL;VALUE=text;TYPE=work:");
    return card.Replace("\r\nVERSION:3.0\r\n","\r\nVERSION:"+version+"\r\n");
   }
   // The first record is the anchor whose lines are edited, and Save puts cards from the
   // destination book first. Entries set to null are removed only at the final Wrap, which keeps
   // the index correspondence Set relies on.
   var anchor=records[0];var lines=anchor.Properties.Select(p=>p.Raw).ToList();var original=anchor.Original;
   bool namesChanged=data.First!=original[0]||data.Last!=original[1];
   if(namesChanged)
   {
    string[] n=anchor.Parts("N",5);
    n[0]=data.Last;n[1]=data.First;
    Set(lines,anchor,"N",ComponentValue(n));
   }
   if(data.Company!=original[2])
   {
    string[] org=anchor.Parts("ORG",1);org[0]=data.Company;Set(lines,anchor,"ORG",ComponentValue(org));
   }
   // FN is regenerated when the names change, or when the company changes and FN equalled the old
   // company.
   if(namesChanged||data.Company!=original[2]&&anchor.First("FN")!=null&&anchor.First("FN").Plain==original[2])
   {
    // The display name is the first non-empty value among full name, company, email, phone and
    // address.
    string display=new[]{(data.First+" "+data.Last).Trim(),data.Company,data.Email,data.Phone,data.Address}.FirstOrDefault(s=>s.Length>0)??"";
    Set(lines,anchor,"FN",VCardFile.Escape(display));
   }
   if(data.Address!=original[4])Set(lines,anchor,"ADR",VCardFile.AddressValue(data.Address));
   // With several cards TEL and EMAIL are always rebuilt, so numbers and addresses from other
   // cards are merged or dropped according to the field.
   if(data.Phone!=original[3]||records.Count>1)Endpoints(lines,records,"TEL",data.Phone);
   if(data.Email!=original[5]||records.Count>1)Endpoints(lines,records,"EMAIL",data.Email);
   // Names in scalar are never copied from secondary cards. Names in unique are copied only when
   // neither the anchor nor an earlier card had one, since names.Add fails once the name is
   // present.
   var scalar=new HashSet<string>(new[]{"VERSION","N","FN","ORG","ADR","TEL","EMAIL","PRODID","REV"});
   var unique=new HashSet<string>(new[]{"UID","BDAY","ANNIVERSARY","GENDER","KIND"});
   var names=new HashSet<string>(anchor.Properties.Select(p=>p.Name));
   var present=new HashSet<string>(lines.Where(l=>l!=null));
   for(int rec=1;rec<records.Count;rec++)
    foreach(var p in records[rec].Properties)
     if(!scalar.Contains(p.Name)&&(!unique.Contains(p.Name)||names.Add(p.Name)))
     {
      string line=Renamed(p,rec);
      // present skips lines identical to ones already in the card, compared after renaming.
      if(present.Add(line))lines.Add(line);
     }
   return Wrap(lines.Where(l=>l!=null));
  }
  /// <summary>
  /// Follows MergedInto to the final row a contact was merged into.
  /// </summary>
  static ReviewRow Root(ReviewRow row){while(row.MergedInto!=null)row=row.MergedInto;return row;}
  internal static void Save(string path,List<ReviewRow> review,AddressBook destination,string expectedHash){
   path=Path.GetFullPath(path);
   // Each group collects the rows that share one root.
   var groups=review.ToLookup(Root);
   string version=destination==null?"3.0":destination.Records[0].Version;
   // The temp file sits in the target folder so Move and Replace stay on one volume; a random name
   // opened with CreateNew never reuses an existing file.
   string temp=Path.Combine(Path.GetDirectoryName(path),".wiz-"+Guid.NewGuid().ToString("N")+".tmp");
   // The finally removes the temp file whenever it was not moved into place.
   try{
    using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
    using(var writer=new StreamWriter(stream,Utf8)){
     foreach(var group in groups)
     {
      var cards=group.Where(r=>r.Record!=null).OrderByDescending(r=>r.Book==destination).ToList();
      // An included root is rendered from all its cards. For an excluded root only its cards from
      // the destination book are copied raw, and cards from other books are left out.
      if(group.Key.Include)writer.Write(Render(group.Key.Data,cards.Select(r=>r.Record).ToList(),version));
      else foreach(var r in cards.Where(r=>r.Book==destination))writer.Write(Wrap(r.Record.Properties.Select(p=>p.Raw)));
     }
     // Flush(true) pushes the data to disk before the file is swapped in.
     writer.Flush();stream.Flush(true);
    }
    string name;
    // Every process that saves the same full path, in any letter case, derives the same
    // session-local mutex name; Base64 "/" characters become "_".
    using(var stream=new MemoryStream(Utf8.GetBytes(path.ToUpperInvariant())))name="Local\\Wizytownik-"+AddressBook.Hash(stream).Replace('/','_');
    using(var mutex=new Mutex(false,name)){
     // An abandoned mutex is still acquired, so the save continues.
     try{mutex.WaitOne();}catch(AbandonedMutexException){}
     try{
      // Without an expected hash the result becomes a new file, and Move fails if that file
      // already exists. Otherwise the current file is hashed again and replaced only if it still
      // matches the load fingerprint. The open handle shares Delete so Replace can proceed while
      // the check holds it.
      if(expectedHash==null)File.Move(temp,path);
      else using(var original=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete))
       if(AddressBook.Hash(original)!=expectedHash)throw new IOException("Plik zmienił się od wczytania. Zapisz wynik jako nowy plik lub wczytaj aktualną książkę.");
       else File.Replace(temp,path,null);
     }finally{mutex.ReleaseMutex();}
    }
   }
   finally{if(File.Exists(temp))File.Delete(temp);}
  }
 }
}
