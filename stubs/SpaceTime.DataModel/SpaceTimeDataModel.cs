// Stand-in for the SpaceTime data model library, written from the calls that
// src/StpDif/Class1.cs makes. It holds a .stp file as plain XML:
// <spaceTime><room id=".." parent=".."><property name=".." type="0">4</property></room>..</spaceTime>
// Each child of the document element is a node; <room> are the rooms, <request> the requests.
using System;
using System.Collections;
using System.Xml;

namespace SpaceTime.DataModel
{
    public class DMEnumerator
    {
        private IEnumerator _inner;

        public DMEnumerator(IEnumerator inner)
        {
            _inner = inner;
        }

        public bool MoveNext()
        {
            return _inner.MoveNext();
        }

        public object Current()
        {
            return _inner.Current;
        }
    }

    public class DMArrayList
    {
        private ArrayList _items = new ArrayList();

        public void Add(object item)
        {
            _items.Add(item);
        }

        public DMEnumerator GetEnumerator()
        {
            return new DMEnumerator(_items.GetEnumerator());
        }
    }

    public class SpaceTimeNode
    {
        private XmlElement _element;

        public SpaceTimeNode(XmlElement element)
        {
            _element = element;
        }

        public String Name
        {
            get { return _element.GetAttribute("id"); }
        }

        //names of the node's own properties, not the inherited ones
        public DMArrayList GetPropertyNames()
        {
            DMArrayList names = new DMArrayList();
            foreach (XmlElement e in _element.SelectNodes("property"))
                names.Add(e.GetAttribute("name"));
            return names;
        }

        //the node's own property, else the one it inherits through its parent chain
        public SpaceTimeProperty GetProperty(String name)
        {
            foreach (XmlElement e in _element.SelectNodes("property"))
            {
                if (e.GetAttribute("name") == name)
                    return new SpaceTimePropertyImpl(e);
            }
            SpaceTimeNode parent = SpaceTimeDataAdapterImpl.FindNode(_element.OwnerDocument, _element.GetAttribute("parent"));
            if (parent == null)
                return null;
            return parent.GetProperty(name);
        }

        public void AddProperty(SpaceTimeProperty prop)
        {
            _element.AppendChild(((SpaceTimePropertyImpl)prop)._element);
        }
    }

    public interface SpaceTimeProperty
    {
        SpaceTimeNode OwnerNode { get; }
        String PropertyType { get; }
        //0 whole number, 6 money, anything else text
        int DataType { get; }
        bool IsDefault { get; set; }
        void SetIntValue(int value);
        void SetMoneyValue(int value);
    }

    public class SpaceTimePropertyImpl : SpaceTimeProperty
    {
        internal XmlElement _element;

        public SpaceTimePropertyImpl(XmlElement element)
        {
            _element = element;
        }

        public SpaceTimeNode OwnerNode
        {
            get
            {
                XmlElement owner = _element.ParentNode as XmlElement;
                if (owner == null)
                    return null;
                return new SpaceTimeNode(owner);
            }
        }

        public String PropertyType
        {
            get { return _element.GetAttribute("name"); }
        }

        public int DataType
        {
            get
            {
                if (!_element.HasAttribute("type"))
                    return 0;
                return Int32.Parse(_element.GetAttribute("type"));
            }
        }

        public bool IsDefault
        {
            get { return _element.GetAttribute("default") == "true"; }
            set
            {
                if (value)
                    _element.SetAttribute("default", "true");
                else
                    _element.RemoveAttribute("default");
            }
        }

        public bool IsDerived
        {
            get { return _element.GetAttribute("derived") == "true"; }
        }

        public void SetIntValue(int value)
        {
            _element.InnerText = value.ToString();
        }

        //money is kept as the whole number it was set to
        public void SetMoneyValue(int value)
        {
            SetIntValue(value);
        }

        public override String ToString()
        {
            return _element.InnerText;
        }
    }

    public interface SpaceTimeDataAdapter
    {
        DMArrayList GetRooms();
        DMArrayList GetRequests();
        SpaceTimeNode GetNodeById(String id);
        SpaceTimeProperty CreateProperty(String name);
        void Save(String path);
    }

    public class SpaceTimeDataAdapterImpl : SpaceTimeDataAdapter
    {
        private XmlDocument _doc = new XmlDocument();

        //dir is the folder the SpaceTime application reads its settings from; this stand-in needs none
        public static SpaceTimeDataAdapter LoadStatic(String file, String dir)
        {
            SpaceTimeDataAdapterImpl da = new SpaceTimeDataAdapterImpl();
            da._doc.Load(file);
            return da;
        }

        internal static SpaceTimeNode FindNode(XmlDocument doc, String id)
        {
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("*"))
            {
                if (e.GetAttribute("id") == id)
                    return new SpaceTimeNode(e);
            }
            return null;
        }

        private DMArrayList GetNodes(String kind)
        {
            DMArrayList nodes = new DMArrayList();
            foreach (XmlElement e in _doc.DocumentElement.SelectNodes(kind))
                nodes.Add(new SpaceTimeNode(e));
            return nodes;
        }

        public DMArrayList GetRooms()
        {
            return GetNodes("room");
        }

        public DMArrayList GetRequests()
        {
            return GetNodes("request");
        }

        public SpaceTimeNode GetNodeById(String id)
        {
            return FindNode(_doc, id);
        }

        //a new property owned by no node, with the type that properties of that name have in the file
        public SpaceTimeProperty CreateProperty(String name)
        {
            XmlElement prop = _doc.CreateElement("property");
            prop.SetAttribute("name", name);
            foreach (XmlElement e in _doc.DocumentElement.SelectNodes("*/property"))
            {
                if (e.GetAttribute("name") == name && e.HasAttribute("type"))
                {
                    prop.SetAttribute("type", e.GetAttribute("type"));
                    break;
                }
            }
            return new SpaceTimePropertyImpl(prop);
        }

        public void Save(String path)
        {
            _doc.Save(path);
        }
    }
}
