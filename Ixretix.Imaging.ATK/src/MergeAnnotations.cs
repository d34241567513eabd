/*
 * Merges several annotation XML files into one, builds blank annotation files, copies or inserts
 * per-page layer data, and writes a single layer to a temporary file. Every method works on
 * LayerData elements, one per page, held under the first LayerDataCollection element.
 * CreateLayerDataElement makes every new LayerData element, and CreateEmptyAnnotationFile supplies
 * a blank file whenever a source file is missing. Merge reads AnnotationFiles in order, treats the
 * first entry as the base document, appends each later file's pages to it, and then saves to
 * MergedAnnoFile. Several methods report errors as returned strings, where an empty string or a
 * file path means success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using Atalasoft.Annotate;
using Ixretix.IO;
using Atalasoft.Annotate.Formatters;

using Atalasoft.Annotate.UI;

namespace Ixretix.Imaging.ATK
{
    public class MergeAnnotations
    {
        /// <summary>
        /// Each entry has the form pageCount|path. The count is a minimum number of pages for that
        /// file: missing pages are filled with blank layers, and extra layers are kept.
        /// </summary>
        public List<string> AnnotationFiles { get; set; }
        /// <summary>
        /// Output path. If it is null or empty at save time, Merge sets it to the first entry's
        /// file, so that file is overwritten.
        /// </summary>
        public string MergedAnnoFile { get; set; }

        /// <summary>
        /// Returns an empty string on success or an error message. Example: entries 3|a and 2|b,
        /// where a and b each hold one LayerData. Two blanks are appended to a, making 3 pages;
        /// then b's page is copied and one blank added, so the saved file has 5 LayerData. If
        /// AnnotationFiles is empty, annoXml stays null, so Save throws and its message is
        /// returned.
        /// </summary>
        public string Merge()
        {
            string ret = string.Empty;
            string strStartingFile = string.Empty;
            /// Open first annotation file
            /// Get all the nodes of annotations
            /// When opening second file, get a node, append it to the new file's DOM

            XmlDocument annoXml = null;
            XmlNode parentLayerDataCollectionNode = null;
            XmlNodeList layerDataCollectionList = null;
            XmlNodeList layerData = null;
            bool bFirstDone = false;
            // Parsed from each entry. TryParse leaves it at 0 on unparsable text, and the check
            // below rejects that.
            int iPageCount = -1;

            foreach (string item in AnnotationFiles)
            {
                List<string> rec = new List<string>();
                rec.AddRange(item.Split('|'));

                // Split always yields at least one element, so a count is read from every entry.
                if (rec.Count > 0)
                {
                    int.TryParse(rec[0], out iPageCount);
                    if (iPageCount <= 0)
                        return "Invalid page count";
                }

                if (!bFirstDone)
                {
                    #region First Record
                    if (rec.Count > 1)
                        strStartingFile = rec[1];

                    if (string.IsNullOrEmpty(strStartingFile))
                        return "No starting file";

                    // A missing base file is first created blank with iPageCount layers, so the
                    // load below has a file to read once creation succeeds.
                    if (!System.IO.File.Exists(strStartingFile))
                        ret = CreateEmptyAnnotationFile(strStartingFile, iPageCount);

                    if (!string.IsNullOrEmpty(ret))
                        return ret;

                    ///Load First Record
                    annoXml = new XmlDocument();
                    annoXml.Load(strStartingFile);

                    ///Get LayerData Element
                    layerDataCollectionList = annoXml.GetElementsByTagName("LayerDataCollection");

                    ///If null or now element found
                    bool bRecreatedEmpty = false;
                    // A file without a LayerDataCollection is overwritten on disk by a blank one
                    // and reloaded. No padding is needed after that, because the blank file
                    // already holds iPageCount layers.
                    if (layerDataCollectionList == null || layerDataCollectionList.Count < 1)
                    {
                        ///Create file
                        string createError = CreateEmptyAnnotationFile(strStartingFile, iPageCount);
                        if (!string.IsNullOrEmpty(createError))
                            return createError;
                        annoXml.Load(strStartingFile);

                        layerDataCollectionList = annoXml.GetElementsByTagName("LayerDataCollection");
                        parentLayerDataCollectionNode = layerDataCollectionList[0];
                        bRecreatedEmpty = true;
                    }
                    else //get it from the file
                    {
                        parentLayerDataCollectionNode = layerDataCollectionList[0];
                    }

                    if (!bRecreatedEmpty)
                    {
                        ///See how many pages are in this file
                        int layerDataPageCount = 0;
                        // Counts every LayerData element in the document, wherever it sits.
                        layerData = annoXml.GetElementsByTagName("LayerData");
                        if (layerData != null && layerData.Count > 0)
                        {
                            layerDataPageCount = layerData.Count;
                        }

                        // Pads the base so it has at least iPageCount pages before later files are
                        // appended after it. For example, a count of 4 with 1 existing layer
                        // appends 3 blanks.
                        if (iPageCount > layerDataPageCount)
                        {
                            int iMissingLayerData = iPageCount - layerDataPageCount;
                            if (iMissingLayerData > 0)
                            {
                                for (int x = 0; x < iMissingLayerData; x++)
                                {
                                    XmlElement blankLayerData = CreateLayerDataElement(ref annoXml, "");
                                    parentLayerDataCollectionNode.AppendChild(blankLayerData);
                                }
                            }
                        }
                    }

                    bFirstDone = true;
                    #endregion  //First Record
                }
                else
                {
                    ret = string.Empty;
                    // For later entries the path is read directly from the second field of the
                    // entry.
                    string tmpFile = rec[1];
                    ///Check if it exists
                    if (!System.IO.File.Exists(tmpFile))
                        ret = CreateEmptyAnnotationFile(tmpFile, iPageCount);

                    if (!string.IsNullOrEmpty(ret))
                        return ret;

                    if (string.IsNullOrEmpty(ret))
                    {
                        XmlDocument xmlAdd = new XmlDocument();
                        //Get LayerData Element
                        xmlAdd.Load(tmpFile);

                        ///See how many pages are in this file
                        int tmpPageCount = 0;
                        XmlNodeList actualLayerData = xmlAdd.GetElementsByTagName("LayerData");
                        if (actualLayerData != null && actualLayerData.Count > 0)
                        {
                            tmpPageCount = actualLayerData.Count;
                        }

                        // This is negative when the file holds more layers than its count. In that
                        // case all layers are copied and no blanks are added.
                        int iMissingLayerData = iPageCount - tmpPageCount;
                        if (tmpPageCount > 0)
                        {
                            for (int x = 0; x < tmpPageCount; x++)
                            {
                                // Layer content is carried over as an inner XML string and
                                // re-parsed into annoXml. Nodes belonging to xmlAdd are therefore
                                // never placed into another document directly.
                                XmlElement copiedLayerData = CreateLayerDataElement(ref annoXml, actualLayerData[x].InnerXml);
                                parentLayerDataCollectionNode.AppendChild(copiedLayerData);
                            }
                        }

                        if (iMissingLayerData > 0)
                        {
                            for (int x = 0; x < iMissingLayerData; x++)
                            {
                                XmlElement blankLayerData = CreateLayerDataElement(ref annoXml, "");
                                parentLayerDataCollectionNode.AppendChild(blankLayerData);
                            }
                        }
                    }
                }
            }

            try
            {
                ///Save the file
                if (string.IsNullOrEmpty(MergedAnnoFile))
                    MergedAnnoFile = strStartingFile;
                // On success ret is still empty here, because every earlier failure has already
                // returned.
                annoXml.Save(MergedAnnoFile);
            }
            catch (Exception exy)
            {
                ret = exy.Message;
            }

            return ret;
        }
        /// <summary>
        /// Builds a LayerData element owned by xDoc with fixed assembly and namespace attributes;
        /// the element is not attached, so callers must append or insert it. Non-empty innerXml is
        /// parsed as an XML fragment. Empty input yields a blank layer whose text is a pair of
        /// double-quote characters, which is the blank form used throughout this class.
        /// </summary>
        private XmlElement CreateLayerDataElement(ref XmlDocument xDoc, string innerXml)
        {
            XmlElement returnElement = xDoc.CreateElement("LayerData");
            returnElement.SetAttribute("assembly", "Atalasoft.dotImage");
            returnElement.SetAttribute("namespace", "Atalasoft.Annotate");
            if (!string.IsNullOrEmpty(innerXml))
                returnElement.InnerXml = innerXml;
            else
                returnElement.InnerXml = "\"\"";

            return returnElement;
        }

        /// <summary>
        /// Writes a blank annotation document to FileName, replacing any file already there. It
        /// holds pageCount blank layers, or none when pageCount is zero or less. Returns an empty
        /// string on success or the exception message.
        /// </summary>
        public string CreateEmptyAnnotationFile(string FileName, int pageCount)
        {
            string error = string.Empty;
            try
            {
                #region XML File
                string emptyAnnoFile = "<?xml version=\"1.0\" encoding=\"utf-8\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.abobe.com/xap/1.0/\"><xmp:CreatorTool>Atalasoft DotAnnotate 10.5</xmp:CreatorTool><xmp:CreateDate><![CDATA[2014-12-01T10:40:43]]></xmp:CreateDate></rdf:Description><rdf:Description rdf:about=\"DotAnnotate Annotations\" xmlns:xmp=\"http://ns.abobe.com/xap/4.0/\"><DocumentResolution>1,1</DocumentResolution><LayerDataCollection></LayerDataCollection></rdf:Description></rdf:RDF></x:xmpmeta>";
                #endregion

                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(emptyAnnoFile);
                ///Add LayerDataElement based on pageCount
                if (pageCount > 0)
                {
                    XmlNodeList LayerDataCollectionList = xDoc.GetElementsByTagName("LayerDataCollection");
                    // The template holds exactly one LayerDataCollection, so index 0 always exists
                    // here.
                    XmlNode parentLayerDataCollectionNode = LayerDataCollectionList[0];

                    for (int a = 0; a < pageCount; a++)
                    {
                        XmlElement LayerDataElement = CreateLayerDataElement(ref xDoc, "");
                        parentLayerDataCollectionNode.AppendChild(LayerDataElement);
                    }
                }
                xDoc.Save(FileName);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }
        /// <summary>
        /// Builds a temporary annotation file in which page c holds the source layer at index
        /// layers[c]. For example, layers {2, 0} on a three-layer source gives page 0 from source
        /// layer 2 and page 1 from source layer 0. Returns the temporary path, or text starting
        /// with ERROR: when creation or saving fails.
        /// </summary>
        public string CreatNewAnnotationFile(string FromAnnoFile, int[] layers)
        {
            string ret = string.Empty;
            TEMPFILES tmp = new TEMPFILES();
            ret = tmp.TempFileName(".ssa", false);

            // The target starts with one blank layer per requested index, so any slot that is not
            // copied stays blank.
            string createError = CreateEmptyAnnotationFile(ret, layers.Length);

            // If the source file does not exist, the path of the blank file is still returned.
            if(System.IO.File.Exists(FromAnnoFile))
            {
                if (string.IsNullOrEmpty(createError))
                {
                    XmlDocument annoFile = new XmlDocument();
                    annoFile.Load(FromAnnoFile);
                    XmlNodeList layerData = annoFile.GetElementsByTagName("LayerData");
                    if (layerData != null && layerData.Count > 0)
                    {
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.Load(ret);
                        XmlNodeList emptyLayerData = xDoc.GetElementsByTagName("LayerData");

                        for (int c = 0; c < layers.Length; c++)
                        {
                            try
                            {
                                // An index past the source's last layer leaves its slot blank. An
                                // exception while copying one slot is swallowed, so the remaining
                                // slots are still copied.
                                if (layerData.Count > layers[c])
                                {
                                    XmlNode fromNode = layerData[layers[c]];
                                    XmlNode toNode = emptyLayerData[c];

                                    toNode.InnerXml = fromNode.InnerXml;
                                }
                            }
                            catch { }
                        }
                        try
                        {
                            xDoc.Save(ret);
                        }
                        catch (Exception exy)
                        {
                            ret = "ERROR: " + exy.ToString();
                        }
                    }
                }
                else
                {
                    ret = "ERROR: " + createError;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(createError))
                {
                    ret = "ERROR: " + createError;
                }
            }

            return ret;
        }

        /// <summary>
        /// Inserts every layer of InsertAnnoFile into MainAnnoFile so that the first inserted layer
        /// sits at index Position, then saves over MainAnnoFile. Returns an empty string on success
        /// or text starting with ERROR:.
        /// </summary>
        public string InsertAnnoFile(string MainAnnoFile, string InsertAnnoFile, int Position)
        {
            string ret = string.Empty;
            try
            {
                bool bInserted = false;
                XmlDocument mainAnnoFile = new XmlDocument();
                mainAnnoFile.Load(MainAnnoFile);

                XmlNodeList listDataCollection = mainAnnoFile.GetElementsByTagName("LayerDataCollection");
                XmlNode parentLayerDataCollectionNode = listDataCollection[0];

                // GetElementsByTagName returns a live list, so its Count grows as layers are
                // appended or inserted below.
                XmlNodeList mainLayerData = mainAnnoFile.GetElementsByTagName("LayerData");

                XmlDocument insertedAnnoFile = new XmlDocument();
                insertedAnnoFile.Load(InsertAnnoFile);

                XmlNodeList insertedLayerData = insertedAnnoFile.GetElementsByTagName("LayerData");

                //Add Empty layers to end of parent if needed
                if (Position > mainLayerData.Count)
                {
                    // When Position is past the end, blanks are appended until the main file has
                    // Position layers. Example: with 2 layers and Position 4, 2 blanks are added;
                    // the loop below then finds no index equal to 4, and the pages are appended
                    // starting at index 4.
                    for (int x = mainLayerData.Count; x < Position; x++)
                    {
                        XmlElement blankLayerData = CreateLayerDataElement(ref mainAnnoFile, "");
                        parentLayerDataCollectionNode.AppendChild(blankLayerData);
                    }
                }

                //Loop through Main document
                for (int a = 0; a < mainLayerData.Count; a++)
                {
                    // The inserted layers are taken from last to first and each is inserted before
                    // the node at index a. Because the list is live, each new node becomes index
                    // a, so the next one goes in front of it and the original order is kept.
                    // Inserting A, B, C at Position 2 puts them at indices 2 to 4. The break
                    // matters because the loop bound grows with every insertion.
                    if (a == Position) // insertion point
                    {
                        //Insert pages.
                        for (int x = insertedLayerData.Count - 1; x > -1; x--)
                        {
                            parentLayerDataCollectionNode.InsertBefore(CreateLayerDataElement(ref mainAnnoFile, insertedLayerData[x].InnerXml),
                                mainLayerData[a]);
                            bInserted = true;
                        }
                        break;
                    }
                }
                ///Add to end of the stack
                if (!bInserted)
                {
                    for (int x = 0; x < insertedLayerData.Count; x++)
                    {
                        parentLayerDataCollectionNode.AppendChild(CreateLayerDataElement(ref mainAnnoFile, insertedLayerData[x].InnerXml));
                    }
                }

                mainAnnoFile.Save(MainAnnoFile);
            }
            catch (Exception exy)
            {
                ret = "ERROR: " + exy.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Create an annotation file in a temporary location holding the given layer.
        /// </summary>
        public string CreatNewAnnotationFile(LayerAnnotation layer)
        {
            // The layer is serialized through a fresh viewer's annotation collection using the XMP
            // formatter, and the bytes are written to a new temporary .ssa path. Returns that
            // path, or text starting with Error: if the write fails.
            AnnotateViewer ann = new AnnotateViewer();
            ann.Annotations.Layers.Add(layer);
            byte[] buffer = ann.Annotations.Save(new XmpFormatter());
            TEMPFILES tmp = new TEMPFILES();
            string output = tmp.TempFileName(".ssa", false);
            FileStream fStream = new FileStream(output, FileMode.OpenOrCreate, FileAccess.Write);
            try
            {
                fStream.Write(buffer, 0, buffer.Length);
                fStream.Flush();
            }
            catch (Exception exy)
            {
                output = "Error: " + exy.Message;
            }
            finally
            {
                fStream.Close();
            }
            return output;
        }
    }
}
