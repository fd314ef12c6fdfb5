using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using DorriLin;
using DorriLin.Objects;
using DorriLin.Objects.Bin;
using DorriLin.Objects.SaveBin;
using Rhino;
using Rhino.DocObjects;

/// <summary>
/// Keeps the connection state (concentricities, fixations, coincidences, saved positions and the
/// three counters) in one binary file per name under the local application data folder.
/// </summary>
public static class csConnectionsExtensions
{
    public static void SaveToFile(string safeFileName)
    {
        try
        {
            // Dosyayı kaydedeceğimiz yer
            string saveFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MyRhinoPlugin");
            Directory.CreateDirectory(saveFilePath);

            // Geçersiz karakterlerden arındır
            safeFileName = string.Concat(safeFileName.Split(Path.GetInvalidFileNameChars()));
            string saveFile = Path.Combine(saveFilePath, safeFileName + "_mechSave.dat");

            // Items whose Brep cannot be converted are left out, so a reload can return fewer
            // items than were in memory. Outer and inner keys are kept even when their list ends
            // up empty.
            var savedPositionsBin = csConnections.savedPositions
                .ToDictionary(
                    outer => outer.Key,
                    outer => outer.Value.ToDictionary(
                        inner => inner.Key,
                        inner => inner.Value
                            .Select(item =>
                            {
                                // Convert each Brep first
                                byte[] brepBytes = SavedPositionItemBin.BrepToBytes(item.Item2);

                                // Skip this item entirely if BrepToBytes returned null
                                if (brepBytes == null)
                                    return null;

                                return new SavedPositionItemBin
                                {
                                    Id = item.Item1,
                                    BrepBytes = brepBytes,
                                    ObjectAttributesBytes =
                                        SavedPositionItemBin.ObjectAttributesToBytes(item.Item3)
                                };
                            })
                            .Where(x => x != null)
                            .ToList())
                );

            // The counters are stored so that numbering after a load continues from the saved
            // values. Only Coincidences may be null here; a null in the other lists throws, and
            // the catch only logs it.
            var data = new PluginSaveDataBin
            {
                Concentricities = csConnections.Concentricities
                    .Select(csConcentricityBin.ToBin)
                    .ToList(),
                Fixations = csConnections.Fixations
                    .Select(FixationBin.ToBin)
                    .ToList(),
                Coincidences = csConnections.Coincidences
                    ?.Select(coincidenceBin.ToBin)
                    .ToList() ?? new List<coincidenceBin>(),
                SavedPositions = savedPositionsBin,
                LastConcentricityNumber = csConnections.ConcentricitiesNumber,
                LastFixationNumber = csConnections.FixationsNumber,
                LastCoincidenceNumber = csConnections.CoincidenceNumber
            };

            // FileMode.Create overwrites any earlier save of the same name.
            using (var stream = new FileStream(saveFile, FileMode.Create))
            {
                var serializer = new BinaryFormatter();
                serializer.Serialize(stream, data);
            }
        }
        catch (Exception ex)
        {
            // The caller is not told that the save failed; the only trace is this line on the
            // Rhino command line.
            RhinoApp.WriteLine("SaveToFile hatası: " + ex.Message);
        }
    }

    public static void LoadFromFile(string safeFileName)
    {
        // Declared outside the try so the catch can copy an unreadable file aside.
        string saveFile = null;
        try
        {
            // ────── Temizlik ──────
            csConnections.savedPositions.Clear();
            csConnections.Coincidences.Clear();
            csConnections.Concentricities.Clear();
            csConnections.Fixations.Clear();
            // Everything is cleared before the file is even looked for, so a missing or unreadable
            // file leaves empty lists and zero counters, not the earlier state.
            csConnections.FixationsNumber = 0;
            csConnections.ConcentricitiesNumber = 0;
            csConnections.CoincidenceNumber = 0;

            // ────── Dosya ──────
            string saveFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MyRhinoPlugin");
            Directory.CreateDirectory(saveFilePath);

            // Dosya adını güvenli hâle getir
            safeFileName = string.Concat(safeFileName.Split(Path.GetInvalidFileNameChars()));
            saveFile = Path.Combine(saveFilePath, safeFileName + "_mechSave.dat");

            if (!File.Exists(saveFile))
                return;

            // ────── Deserialize ──────
            PluginSaveDataBin data;
            using (var stream = new FileStream(saveFile, FileMode.Open))
            {
                var deserializer = new BinaryFormatter();
                // The binder lets the file name only the types that SaveToFile writes.
                deserializer.Binder = new SaveDataBinder();
                data = (PluginSaveDataBin)deserializer.Deserialize(stream);
            }

            // ────── Concentricity bin → nesne ──────
            var concBins = data.Concentricities ?? new List<csConcentricityBin>();
            var concDict = new Dictionary<Guid, csConcentricity>();

            // 1‑A) Boş Concentricity nesneleri yarat
            foreach (var cb in concBins)
            {
                // First pass: concentricities are built without links, because a link can point to
                // one that comes later in the list. A later duplicate id overwrites an earlier
                // one.
                var conc = csConcentricityBin.FromBin(cb);
                if (conc != null)
                    concDict[conc.Id] = conc;
            }

            // ───── Fixation bin → nesne ─────
            var fixBins = data.Fixations ?? new List<FixationBin>();
            var fixDict = new Dictionary<Guid, csFixation>();

            foreach (var fb in fixBins)
            {
                // Fixations are built between the two concentricity passes because FromBin looks
                // them up in concDict.
                var fix = FixationBin.FromBin(fb, concDict);
                if (fix != null)
                    fixDict[fix.guid] = fix;
            }

            // csConnections.Fixations listesini doldur
            csConnections.Fixations = fixDict.Values.ToList();

            // 1‑B) Left/Right ilişkilerini kur
            foreach (var cb in concBins)
            {
                // Entries that FromBin rejected are skipped. A link to an id that is not in the
                // dictionaries stays unset instead of failing.
                if (!concDict.TryGetValue(cb.Id, out var conc)) continue;

                if (cb.rightNodeConcentricityId.HasValue &&
                    concDict.TryGetValue(cb.rightNodeConcentricityId.Value, out var right))
                {
                    conc.rightNodeConcentricity = right;
                }

                if (cb.leftNodeConcentricityId.HasValue &&
                    concDict.TryGetValue(cb.leftNodeConcentricityId.Value, out var left))
                {
                    conc.leftNodeConcentricity = left;
                }

                // Fixation referansı
                if (fixDict.TryGetValue(cb.FixationNodeId, out var fix))
                {
                    conc.FixationNode = fix;
                }
            }

            // Sonuçları global listeye ata
            csConnections.Concentricities = concDict.Values.ToList();

            // ────── Coincidence (varsa) ──────
            var coinBins = data.Coincidences ?? new List<coincidenceBin>();
            csConnections.Coincidences = coinBins
                .Select(coincidenceBin.FromBin)
                .Where(c => c != null)
                .ToList();

            // ────── Sayaçlar ──────
            csConnections.ConcentricitiesNumber = data.LastConcentricityNumber;
            csConnections.FixationsNumber = data.LastFixationNumber;
            csConnections.CoincidenceNumber = data.LastCoincidenceNumber;

            // ───── SavedPositions dönüşümü ─────
            csConnections.savedPositions = data.SavedPositions
                .ToDictionary(
                    outer => outer.Key,
                    outer => outer.Value.ToDictionary(
                        inner => inner.Key,
                        inner => inner.Value
                            .Select<SavedPositionItemBin, (Guid, Rhino.Geometry.Brep, Rhino.DocObjects.ObjectAttributes)>(bin =>
                            {
                                // Items whose Brep cannot be rebuilt are kept as placeholders with
                                // a null Brep until the Where below removes them. Their attributes
                                // are not read.
                                var brep = SavedPositionItemBin.BrepFromBytes(bin.BrepBytes);
                                if (brep == null)
                                {
                                    Rhino.RhinoApp.WriteLine(
                                        $"BrepFromBytes null döndü, {bin.Id} id'li kayıt atlanıyor.");
                                    // null Brep ile tuple; ileride Where() filtreleyecek
                                    return (bin.Id, null, null);
                                }

                                var attr = SavedPositionItemBin.ObjectAttributesFromBytes(bin.ObjectAttributesBytes);
                                return (bin.Id, brep, attr);
                            })
                            .Where(x => x.Item2 != null)   // null Brep’li kayıtları çıkar
                            .ToList())
                );
        }
        catch (Exception ex)
        {
            // Whatever was loaded before the exception stays in place. The .bak copy overwrites
            // any earlier one, and a failure while copying is ignored so that the handler itself
            // cannot throw.
            Rhino.RhinoApp.WriteLine("LoadFromFile hatası: " + ex.Message);
            // The file that could not be read is copied aside, so the next save cannot lose it.
            try { if (saveFile != null && File.Exists(saveFile)) File.Copy(saveFile, saveFile + ".bak", true); }
            catch (Exception) { }
        }
    }

    private sealed class SaveDataBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Dictionary serializes its key comparer along with its entries, so the comparer type must
        /// be listed. A new field type in the saved classes has to be added here as well, or every
        /// file that contains it fails to load.
        /// </summary>
        private static readonly Type[] allowed =
        {
            typeof(PluginSaveDataBin), typeof(SavedPositionItemBin), typeof(csConcentricityBin), typeof(FixationBin),
            typeof(coincidenceBin), typeof(Guid), typeof(List<csConcentricityBin>), typeof(List<FixationBin>),
            typeof(List<coincidenceBin>), typeof(List<SavedPositionItemBin>),
            typeof(Dictionary<string, List<SavedPositionItemBin>>),
            typeof(Dictionary<string, Dictionary<string, List<SavedPositionItemBin>>>),
            typeof(KeyValuePair<string, List<SavedPositionItemBin>>),
            typeof(KeyValuePair<string, Dictionary<string, List<SavedPositionItemBin>>>),
            EqualityComparer<string>.Default.GetType()
        };

        /// <summary>
        /// Any type name other than those listed throws, which stops the load. Assembly versions
        /// are left out of the comparison, so files written by earlier builds still load.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only the type name is compared and assemblyName is ignored. For example,
            // "List`1[[FixationBin, DorriLin, Version=…, Culture=…]]" matches once both sides are
            // reduced to "List`1[[FixationBin, DorriLin]]".
            var type = allowed.FirstOrDefault(t => WithoutVersions(t.FullName) == WithoutVersions(typeName));
            return type ?? throw new System.Runtime.Serialization.SerializationException("Unexpected type in save data: " + typeName);
        }

        /// <summary>
        /// Removes each ", Version=", ", Culture=" and ", PublicKeyToken=" part up to the next
        /// comma or closing bracket.
        /// </summary>
        private static string WithoutVersions(string typeName) =>
            System.Text.RegularExpressions.Regex.Replace(typeName, @", (Version|Culture|PublicKeyToken)=[^,\]]*", "");
    }
}
