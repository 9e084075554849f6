/*
 * A command-line tool that either compares two space-time data files and writes their differences
 * as XML, or applies such a difference XML back onto one data file. Main picks the mode from the
 * first argument and calls Difference or Project on one StpDif. Difference loads both files,
 * matches rooms and/or requests by name, then compares the properties each matched pair holds in
 * common, with each mismatch logged as a "diff" element into a shared output document that is
 * saved at the end. Project reads those diff elements and writes each integer v2 value into the
 * named node's property, then saves the data. NamesDif splits two name lists into shared and
 * one-sided names.
 */
using System;
using System.Collections;
using System.Xml;
using SpaceTime.DataModel;
using System.IO;

namespace DifStp
{
	class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			StpDif pd = new StpDif();
			// Only three or four arguments are accepted; a valid count with a mode other than "d"
			// or "p" does nothing.
			if (args.Length != 3 && args.Length != 4)
			{
				Console.WriteLine("usage:\nDifStp.exe [d|p] file1 file2 [whatToDiff]");
				return;
			}
			//when doing a project the diff comes as file2 stp comes as file1
			String mode = args[0];
			String file1 = args[1];
			String file2 = args[2];
			// With no fourth argument, rooms and availability are compared but events are not.
			bool whatEvent = false;
			bool whatAvailab = true;
			bool whatRoom = true;
			// The fourth argument is a set of letters, and each flag is true only if its letter
			// appears anywhere. For example, "er" compares room properties and events but not
			// availability; order and other characters are ignored.
			if (args.Length == 4)
			{
				String what = args[3];
				whatRoom = what.IndexOf('r')!=-1;
				whatAvailab = what.IndexOf('a')!=-1;
				whatEvent = what.IndexOf('e')!=-1;
			}
			if (mode == "d")
			{
				pd.Difference(file1, file2, whatRoom, whatAvailab, whatEvent);
			}
			else if (mode == "p")
			{
				pd.Project(file1, file2);
			}	
		}
	}

	public class StpDif
	{
        /// <summary>
        /// Log writes into this document, so the Compare methods depend on Difference having
        /// created it first.
        /// </summary>
        private XmlDocument _output;
        private String _file1 = "";
        private String _file2 = "";
		public StpDif()
		{
		}

        public void Difference(String stp1, String stp2, bool doRoom, bool doAvailab, bool doEvent)
        {
            _file1 = stp1;
            _file2 = stp2;
            try
            {
                _output = new XmlDocument();
                _output.AppendChild(_output.CreateElement("stpDiff"));
                SetXmlNodeAttribute(_output.DocumentElement, "oldFile", stp1);
                SetXmlNodeAttribute(_output.DocumentElement, "newFile", stp2);
                // File names are taken relative to the parent directory.
                SpaceTimeDataAdapter da1 = SpaceTimeDataAdapterImpl.LoadStatic("../"+stp1, "..");
                SpaceTimeDataAdapter da2 = SpaceTimeDataAdapterImpl.LoadStatic("../"+stp2, "..");
                // The comparison fills _output before it is saved to ../out.xml. Only IOException
                // is caught here, so other failures propagate to the caller.
                CompareStp(da1, da2, doRoom, doAvailab, doEvent);
                _output.Save("../out.xml");
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine(e.Message);
                return;
            }

        }

        public void Project(String stp1, String diff)
        {
            try
            {
                // The changed data is written to ../out.stp, not back over the input file.
                SpaceTimeDataAdapter da1 = SpaceTimeDataAdapterImpl.LoadStatic("../"+stp1, "..");
                XmlDocument diffDoc = new XmlDocument();
                diffDoc.Load("../"+diff);
                Project(da1,diffDoc);
                da1.Save("../out.stp");
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine(e.Message);
                return;
            }
        }

        /// <summary>
        /// Applies each diff entry independently to the loaded data, changing it in memory only.
        /// </summary>
        public void Project(SpaceTimeDataAdapter da, XmlDocument diffDoc)
        {
            XmlNodeList nodes = diffDoc.DocumentElement.SelectNodes("diff");
            foreach (XmlNode n in nodes)
            {
                // Entries without a v2 child are skipped.
                XmlNode v2Node = n.SelectSingleNode("v2");
                if (v2Node != null)
                {
                    String val = v2Node.InnerText.Trim();
                    try
                    {
                        // Non-integer text such as "12.5" makes Parse throw, so the entry is
                        // skipped.
                        int value = Int32.Parse(val);
                        // Both "node" and "room" are accepted as the node attribute; Log writes
                        // "node".
                        XmlAttribute roomAtt = n.Attributes["node"];
                        //if node attribute does not exist then the attribute was called room
                        if (roomAtt == null)
                            roomAtt = n.Attributes["room"];
                        SpaceTimeNode node = da.GetNodeById(roomAtt.Value);
                        SpaceTimeProperty prop = node.GetProperty(n.Attributes["property"].Value);
                        // When GetProperty returns a property owned by another node, a new
                        // property is created and added to this node, so the write lands here
                        // instead of on the owner.
                        if (!prop.OwnerNode.Name.Equals(node.Name))
                        {
                            prop = da.CreateProperty(n.Attributes["property"].Value) ;
                            node.AddProperty(prop);
                        }
                        // Compare skips default properties, so clearing this flag lets the written
                        // value take part in later comparisons.
                        if(prop.IsDefault)
                            prop.IsDefault = false;
                        // Only these two data-type codes get a value written; any other type is
                        // left unchanged apart from IsDefault.
                        if (prop.DataType == 0)
                            prop.SetIntValue(value);
                        else if (prop.DataType == 6)
                            prop.SetMoneyValue(value);
                    }
                    catch (Exception)
                    {
                        //just skip this
                    }
                }
            }
        }

		/// <summary>
		/// Values are compared as trimmed text, so "5" and " 5 " count as equal. The property type
		/// is logged as the property name.
		/// </summary>
		public void CompareProperties(SpaceTimeProperty p1, SpaceTimeProperty p2, String nodeName)
		{
			String v1 = p1.ToString().Trim();
			String v2 = p2.ToString().Trim();
			if (!v1.Equals(v2))
			{
				Log(v1, v2, nodeName, p1.PropertyType);
			}
		}

        /// <summary>
        /// doProps selects every property except resourceLimit, and doAvailab selects resourceLimit
        /// alone. Default and derived properties are left out on both sides. Because only names
        /// present in both nodes are compared, a property set in just one file produces no diff
        /// entry.
        /// </summary>
        public void CompareNodes(SpaceTimeNode n1, SpaceTimeNode n2, bool doProps, bool doAvailab)
        {
            //get property names from both nodes and check for equalities
            DMEnumerator enum1 = n1.GetPropertyNames().GetEnumerator();
            ArrayList names1 = new ArrayList();
            while (enum1.MoveNext())
            {
                String name = (String)enum1.Current();
                bool isLimitProp = "resourceLimit".Equals(name);
                if ((isLimitProp && doAvailab) || (!isLimitProp && doProps))
                {
                    // The cast to the implementation type is needed to read IsDerived.
                    SpaceTimePropertyImpl prop = (SpaceTimePropertyImpl)n1.GetProperty(name);
                    if (prop.IsDefault != true && prop.IsDerived != true)
                        names1.Add(name);
                }
            }

            DMEnumerator enum2 = n2.GetPropertyNames().GetEnumerator();
            ArrayList names2 = new ArrayList();

            while (enum2.MoveNext())
            {

                String name = (String)enum2.Current();
                bool isLimitProp = "resourceLimit".Equals(name);
                if ((isLimitProp && doAvailab) || (!isLimitProp && doProps))
                {
                    SpaceTimePropertyImpl prop = (SpaceTimePropertyImpl)n2.GetProperty(name);
                    if (prop.IsDefault != true && prop.IsDerived != true)
                        names2.Add(name);

		        }
            }

            NamesDif names = new NamesDif(names1, names2);
            if (names.inBoth.Count > 0)
            {
                for (int i=0; i<names.inBoth.Count; i++)
                {
                    String name = (String)names.inBoth[i];
                    SpaceTimeProperty prop1 = n1.GetProperty(name);
                    SpaceTimeProperty prop2 = n2.GetProperty(name);
                    CompareProperties(prop1, prop2, n1.Name);
                }
            }
            

        }

        /// <summary>
        /// For rooms, doRoom acts as the property switch. Requests are compared on all their
        /// properties, including resourceLimit, whatever the room and availability flags say.
        /// </summary>
        public void CompareStp(SpaceTimeDataAdapter da1, SpaceTimeDataAdapter da2, bool doRoom, bool doAvailab, bool doEvent)
        {
			if (doRoom || doAvailab)
			{
				DMArrayList nodes1 = da1.GetRooms();
				DMArrayList nodes2 = da2.GetRooms();
				CompareNodeLists(nodes1, nodes2, da1, da2,doRoom, doAvailab);
			}
            if (doEvent)
            {
                DMArrayList nodes1 = da1.GetRequests();
                DMArrayList nodes2 = da2.GetRequests();
                CompareNodeLists(nodes1, nodes2,da1, da2, true, true);
            }

        }

        /// <summary>
        /// Nodes are matched by Name, which is then used as the id for GetNodeById in each adapter;
        /// nodes present in only one list are ignored.
        /// </summary>
        public void CompareNodeLists(DMArrayList nodes1, DMArrayList nodes2, SpaceTimeDataAdapter da1, SpaceTimeDataAdapter da2, bool doProps, bool doAvailab)
        {
            DMEnumerator enum1 = nodes1.GetEnumerator();
            ArrayList names1 = new ArrayList();
            while (enum1.MoveNext())
            {
                String name = ((SpaceTimeNode)enum1.Current()).Name;
                names1.Add(name);
            }

            DMEnumerator enum2 = nodes2.GetEnumerator();
            ArrayList names2 = new ArrayList();
            while (enum2.MoveNext())
            {
                String name = ((SpaceTimeNode)enum2.Current()).Name;
                names2.Add(name);
            }

            NamesDif names = new NamesDif(names1, names2);
            if (names.inBoth.Count > 0)
            {
                for (int i=0; i<names.inBoth.Count; i++)
                {
                    String name = (String)names.inBoth[i];
                    SpaceTimeNode node1 = da1.GetNodeById(name);
                    SpaceTimeNode node2 = da2.GetNodeById(name);
                    CompareNodes(node1, node2, doProps, doAvailab);
                }
            }
 
        }

        /// <summary>
        /// Re-serializes an XML string through an XmlDocument and drops its first line, the
        /// declaration that Save writes. Input that fails to parse is returned unchanged.
        /// </summary>
        private String XmlView(String input)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(input);
                StringWriter sw = new StringWriter();
                doc.Save(sw);
                String output = sw.ToString();
                sw.Close();
                return output.Substring(output.IndexOf("\n") + 1);
            }
            catch (Exception)
            {
                return input;
            }
        }

        /// <summary>
        /// The values are escaped before they go into InnerXml, so characters such as &lt; and
        /// &amp; are parsed back as text. A null value omits its element.
        /// </summary>
        private void Log(String v1, String v2, String nodeName, String propName)
        {
            XmlElement elem = _output.CreateElement("diff");
            SetXmlNodeAttribute(elem, "node", nodeName);
            SetXmlNodeAttribute(elem, "property", propName);
            String newInner = "";
            if (v1 != null)
                newInner += "<v1>" + System.Security.SecurityElement.Escape(v1) + "</v1>";
            if (v2 != null)
                newInner += "<v2>" + System.Security.SecurityElement.Escape(v2) + "</v2>";
            elem.InnerXml = newInner;
            // FirstChild is the stpDiff root, because Difference appends it before any comparison
            // runs.
            _output.FirstChild.AppendChild(elem);
        }

        private void SetXmlNodeAttribute(XmlElement node, String name, String val)
        {
            // Appending an empty attribute and then calling SetAttribute leaves one attribute
            // holding val.
            XmlAttribute att = node.OwnerDocument.CreateAttribute(name);
            node.Attributes.Append(att);
            node.SetAttribute(name, val);
        }
    }

    /// <summary>
    /// The constructor sorts both input lists in place, which changes the caller's lists. inBoth
    /// and inFirst follow the sorted order of list1, and inSecond follows list2. For example, list1
    /// [b, a] and list2 [c, a] give inBoth [a], inFirst [b] and inSecond [c]. A name repeated in
    /// list1 is added once per occurrence.
    /// </summary>
    public class NamesDif {
     
        public ArrayList inBoth =new ArrayList();
        public ArrayList inFirst = new ArrayList();
        public ArrayList inSecond = new ArrayList();

        public NamesDif(ArrayList list1, ArrayList list2) {
            list1.Sort();
            list2.Sort();
            
            for (int i = 0; i<list1.Count; i++) {
                String name = (String)list1[i];
                // Contains is a linear search, so the split takes time proportional to the product
                // of the list sizes.
                if (list2.Contains(name))
                    inBoth.Add(name);
                else
                    inFirst.Add(name);
            }
            
            for (int i = 0; i<list2.Count; i++) {
                String name = (String)list2[i];
                if (!list1.Contains(name))
                    inSecond.Add(name);
            }
        }

   
       /// <summary>
       /// Prints the three groups under their headings, one name per line.
       /// </summary>
       public void DebugPring()  {
           Console.WriteLine("In both:");
           for (int i = 0; i < inBoth.Count; i++) {
             Console.WriteLine(inBoth[i]);
           }
           Console.WriteLine("In first:");
           for (int i = 0; i < inFirst.Count; i++) {
             Console.WriteLine(inFirst[i]);
           }
           Console.WriteLine("In second:");
           for (int i = 0; i < inSecond.Count; i++) {
               Console.WriteLine(inSecond[i]);
           }
       }
   }


}
