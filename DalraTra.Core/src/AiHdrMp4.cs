/*
 * Adds static HDR metadata to a finished, non-fragmented MP4 whose moov is the last box. Write
 * scans the top-level boxes and reads the moov. Rewrite descends to the single HEVC or AV1 sample
 * entry, appends mdcv and clli boxes there, and for HEVC adds a prefix SEI built by Sei to hvcC.
 * The new moov replaces the old one in place, so the media data before it keeps its offsets.
 */
using System.Buffers.Binary;
using System.Text;
namespace DalraTra.Core;
internal static class AiHdrMp4{
 /// <summary>
 /// The light level is required and the mastering data optional. Existing mdcv or clli boxes are an
 /// error unless replaceContainerMetadata is true, in which case they are dropped and written anew.
 /// </summary>
 internal static void Write(string ownedTemporaryFile,HdrStaticMetadata metadata,CancellationToken token,bool replaceContainerMetadata=false){
  if(metadata.Light==null)throw new InvalidDataException("HDR-Helligkeitsmessung fehlt.");
  using var file=new FileStream(ownedTemporaryFile,FileMode.Open,FileAccess.ReadWrite,FileShare.None);
  long moov=-1;int moovSize=0;bool video=false;long position=0;byte[]header=new byte[16];
  while(position<file.Length){
   token.ThrowIfCancellationRequested();
   if(file.Length-position<8)throw new InvalidDataException("Unvollständige MP4-Struktur.");
   // A size of 1 means a 64-bit size follows, giving a 16-byte header; a size of 0 fails the check
   // below.
   file.Position=position;file.ReadExactly(header.AsSpan(0,8));ulong size32=BinaryPrimitives.ReadUInt32BigEndian(header);int headerSize=8;string type=Encoding.ASCII.GetString(header,4,4);ulong size;
   if(size32==1){file.ReadExactly(header.AsSpan(8,8));size=BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));headerSize=16;}
   else size=size32;
   if(size<(ulong)headerSize||size>(ulong)(file.Length-position))throw new InvalidDataException("Ungültige MP4-Boxgröße.");
   if(type=="moof")throw new InvalidDataException("Fragmentiertes MP4 wird hier nicht verändert.");
   if(type=="mdat")video=true;
   // The moov must be unique, follow an mdat, end the file, use an 8-byte header and stay within
   // 128 MiB, so it can change size without moving the sample data.
   if(type=="moov"){if(moov>=0||!video||position+(long)size!=file.Length||headerSize!=8||size>128UL*1024*1024)throw new InvalidDataException("HDR-Metadaten benötigen die abgeschlossene temporäre MP4-Datei.");moov=position;moovSize=(int)size;}
   position+=(long)size;
  }
  if(moov<0)throw new InvalidDataException("MP4-Movie-Box fehlt.");
  file.Position=moov;byte[]movie=new byte[moovSize];file.ReadExactly(movie);int entries=0;byte[]updated=Rewrite(movie,metadata,ref entries,replaceContainerMetadata);if(entries!=1)throw new InvalidDataException("Die HDR-Ausgabe muss genau eine HEVC-/AV1-Bildspur enthalten.");
  // SetLength trims leftover bytes when the moov shrank, and Flush(true) pushes the data through
  // to disk.
  token.ThrowIfCancellationRequested();file.Position=moov;file.Write(updated);file.SetLength(moov+updated.Length);file.Flush(true);
 }
 /// <summary>
 /// Only boxes on the path to the sample entry are rebuilt, and all others are copied verbatim. The
 /// header value is the offset of the first child: 8 for containers, 16 for stsd (version, flags
 /// and entry count) and 86 for the fixed fields of the visual sample entry.
 /// </summary>
 static byte[]Rewrite(ReadOnlySpan<byte>box,HdrStaticMetadata metadata,ref int entries,bool replaceContainerMetadata,int depth=0){
  if(depth>10||box.Length<8||(int)BinaryPrimitives.ReadUInt32BigEndian(box)!=box.Length)throw new InvalidDataException("Ungültige MP4-Hierarchie.");
  string type=Encoding.ASCII.GetString(box.Slice(4,4));int header=type switch{"moov"or"trak"or"mdia"or"minf"or"stbl"=>8,"stsd"=>16,"hvc1"or"av01"=>86,_=>-1};
  if(header<0)return box.ToArray();
  if(box.Length<header)throw new InvalidDataException("Unvollständige MP4-Bildbeschreibung.");
  using var output=new MemoryStream();
  // Skips the old size and type; Box writes a new size that matches the rewritten content.
  output.Write(box.Slice(8,header-8));int configured=0,added=0;
  for(int position=header;position<box.Length;){
   if(box.Length-position<8)throw new InvalidDataException("Unvollständige MP4-Unterbox.");
   uint size=BinaryPrimitives.ReadUInt32BigEndian(box.Slice(position));if(size<8||(long)size>box.Length-position)throw new InvalidDataException("Ungültige MP4-Unterboxgröße.");
   var child=box.Slice(position,(int)size);string childType=Encoding.ASCII.GetString(child.Slice(4,4));
   // Existing clli (8+4 bytes) and mdcv (8+24 bytes) boxes are length-checked and skipped, then
   // appended again below.
   if((type=="hvc1"||type=="av01")&&(childType=="mdcv"||childType=="clli")){if(!replaceContainerMetadata)throw new InvalidDataException("Temporäre Ausgabe enthält bereits HDR-Metadaten.");if(child.Length!=(childType=="clli"?12:32))throw new InvalidDataException("Ungültige statische HDR-Box.");added++;position+=(int)size;continue;}
   if(type=="hvc1"&&childType=="hvcC"){configured++;output.Write(Box("hvcC",AddConfigurationSei(child.Slice(8),metadata)));}
   else {if(type=="av01"&&childType=="av1C")configured++;output.Write(Rewrite(child,metadata,ref entries,replaceContainerMetadata,depth+1));}
   added++;position+=(int)size;
  }
  // The entry count at offset 12 must equal the number of child boxes processed.
  if(type=="stsd"&&(int)BinaryPrimitives.ReadUInt32BigEndian(box.Slice(12))!=added)throw new InvalidDataException("MP4-Beschreibungsanzahl stimmt nicht.");
  // Each entry needs exactly one hvcC or av1C, and av1C is copied unchanged.
  if(type=="hvc1"||type=="av01"){if(configured!=1)throw new InvalidDataException("HEVC-/AV1-Konfiguration fehlt oder ist mehrfach vorhanden.");entries++;
   if(metadata.Mastering!=null)output.Write(Box("mdcv",MasteringPayload(metadata.Mastering)));
   output.Write(Box("clli",LightPayload(metadata.Light)));}
  return Box(type,output.ToArray());
 }
 static byte[]Box(string type,byte[]payload){byte[]result=new byte[payload.Length+8];BinaryPrimitives.WriteUInt32BigEndian(result,(uint)result.Length);Encoding.ASCII.GetBytes(type,result.AsSpan(4,4));payload.CopyTo(result,8);return result;}
 /// <summary>
 /// Walks the HEVCDecoderConfigurationRecord: version 1 at byte 0, the array count at byte 22 and
 /// arrays from byte 23. Each array holds a NAL type in its low 6 bits, a 16-bit count and
 /// length-prefixed NAL units, and the arrays must end exactly at the end of the record.
 /// </summary>
 static byte[]AddConfigurationSei(ReadOnlySpan<byte>config,HdrStaticMetadata metadata){
  // A count of 255 is refused because the count is incremented below.
  if(config.Length<23||config[0]!=1||config[22]==255)throw new InvalidDataException("Ungültige HEVC-Konfiguration.");
  int position=23;
  for(int array=0;array<config[22];array++){
   if(config.Length-position<3)throw new InvalidDataException("Unvollständige HEVC-Konfiguration.");
   int type=config[position]&0x3f;int count=BinaryPrimitives.ReadUInt16BigEndian(config.Slice(position+1));position+=3;
   // Types 39 and 40 are prefix and suffix SEI.
   if(type is 39 or 40)throw new InvalidDataException("Unerwartete vorhandene HEVC-Zusatzdaten im KI-Ergebnis.");
   for(int item=0;item<count;item++){
    if(config.Length-position<2)throw new InvalidDataException("Unvollständiger HEVC-Header.");int length=BinaryPrimitives.ReadUInt16BigEndian(config.Slice(position));position+=2;
    if(length<2||length>config.Length-position)throw new InvalidDataException("Ungültige HEVC-Headerlänge.");position+=length;}
  }
  if(position!=config.Length)throw new InvalidDataException("Unerwartete Daten nach HEVC-Konfiguration.");
  // The new array adds 5 bytes (type, a count of 1 and a 16-bit length) plus the NAL, placed after
  // the existing arrays.
  byte[]nal=Sei(metadata);byte[]result=new byte[config.Length+5+nal.Length];config.CopyTo(result);result[22]++;
  result[position++]=39;BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(position),1);position+=2;BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(position),(ushort)nal.Length);position+=2;nal.CopyTo(result,position);return result;
 }
 /// <summary>
 /// The header 0x4E 0x01 is a prefix SEI NAL (type 39) with temporal id 0. Payload types 137
 /// (mastering display, 24 bytes) and 144 (content light level, 4 bytes) each get a one-byte type
 /// and size, and 0x80 is the RBSP stop bit.
 /// </summary>
 internal static byte[]Sei(HdrStaticMetadata metadata){
  using MemoryStream bits=new();
  var m=metadata.Mastering;if(m!=null){bits.WriteByte(137);bits.WriteByte(24);bits.Write(MasteringPayload(m));}
  var l=metadata.Light;if(l!=null){bits.WriteByte(144);bits.WriteByte(4);bits.Write(LightPayload(l));}
  bits.WriteByte(128);using MemoryStream sei=new();
  sei.Write([0x4e,0x01]);byte[]payload=bits.ToArray();int zero=0;
  // Emulation prevention: after two zero bytes, a byte from 0 to 3 is preceded by 0x03, so 00 00
  // 01 becomes 00 00 03 01.
  foreach(byte current in payload){if(zero>=2&&current<=3){sei.WriteByte(3);zero=0;}sei.WriteByte(current);zero=current==0?zero+1:0;}
  return sei.ToArray();
 }
 /// <summary>
 /// Writes green, blue, red and then the white point as 16-bit values, followed by the 32-bit
 /// maximum and minimum luminance, all big-endian; the same bytes serve both the SEI and the mdcv
 /// box.
 /// </summary>
 static byte[]MasteringPayload(HdrMastering m){byte[]p=new byte[24];int o=0;foreach(ushort v in new[]{m.Gx,m.Gy,m.Bx,m.By,m.Rx,m.Ry,m.Wx,m.Wy}){BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(o),v);o+=2;}BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(16),m.Maximum);BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(20),m.Minimum);return p;}
 static byte[]LightPayload(HdrLightLevel l){byte[]p=new byte[4];BinaryPrimitives.WriteUInt16BigEndian(p,l.Maximum);BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2),l.Average);return p;}
}
