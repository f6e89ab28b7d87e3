/*
 * Turns an XML string into a tree of ClrObject values keyed by element and attribute name. Parse
 * reads the XmlReader stream once and keeps a stack of ancestor objects whose size follows the
 * reader's depth, so each new element is stored under the object on top of the stack. The root
 * element's attributes and children go straight into the returned object. Leaf elements with text
 * become strings, repeated names become lists, and ReadAttributes copies attributes as strings.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace Velvobex.Portable.Serialization
{
	public static class XmlSerialiser {

        public static ClrObject Parse(string xml)
        {
            ClrObject root = new ClrObject(true);

            using (StringReader sreader = new StringReader(xml))
                using (XmlReader reader = XmlReader.Create(sreader))
                {
                    ClrObject currentObj = root;
                    Stack<ClrObject> parentStack = new Stack<ClrObject>();
                    parentStack.Push(currentObj);

                    string currentElementName = null;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:

                                currentElementName = null;

                                // The stack holds one object per enclosing element, so its count
                                // equals the depth of the element being read. A child one level
                                // deeper pushes the previous element's object; for example, at
                                // depth 1 under the root, root is pushed and the count becomes 1.
                                if (reader.Depth > parentStack.Count)
                                {
                                    parentStack.Push(currentObj);
                                }
                                else
                                {
                                    // For a sibling or a return to a shallower level, ancestors
                                    // are popped until the count matches the depth. For the root
                                    // element at depth 0 this empties the stack and leaves
                                    // currentObj as root.
                                    while (parentStack.Count > reader.Depth)
                                    {
                                        currentObj = parentStack.Pop();
                                    }
                                }

                                // This is false only for the root element, which is not stored
                                // under any name; its content goes into root itself.
                                if (parentStack.Count > 0)
                                {
                                    ClrObject parent = parentStack.Peek();

                                    currentObj = new ClrObject(true);

                                    object parentsField = parent[reader.Name];

                                    // A second element with the same name turns the single object
                                    // into a list, and later ones are appended to it.
                                    if (parentsField != null)
                                    {
                                        if (parentsField is List<ClrObject>)
                                        {
                                            ((List<ClrObject>) parentsField).Add(currentObj);
                                        }
                                        else if (parentsField is ClrObject)
                                        {
                                            parent[reader.Name] = new List<ClrObject>();
                                            ((List<ClrObject>)parent[reader.Name]).Add((ClrObject) parentsField);
                                            ((List<ClrObject>)parent[reader.Name]).Add(currentObj);
                                        }
                                        else if (!(parentsField is String) && !(parentsField is List<string>))
                                        {
                                            // If the name already holds text or a string list, the
                                            // new object is not stored, so repeated text elements
                                            // keep building the string list.
                                            parent[reader.Name] = currentObj;
                                        }
                                    }
                                    else
                                    {
                                        parent[reader.Name] = currentObj;
                                    }
                                }

                                // Elements with attributes never set currentElementName, so their
                                // text is not captured.
                                if (reader.HasAttributes)
                                {
                                    ReadAttributes(reader, currentObj);
                                }
                                else if (!reader.IsEmptyElement)
                                {
                                    currentElementName = reader.Name;
                                }
                                break;
                            case XmlNodeType.Text:

                                // Text counts only right after an element without attributes. It
                                // never counts for the root element, since the stack is empty
                                // then.
                                if (!string.IsNullOrWhiteSpace(currentElementName) && parentStack.Count > 0)
                                {
                                    string textValue = reader.Value;

                                    if (!string.IsNullOrWhiteSpace(textValue))
                                    {
                                        ClrObject parent = parentStack.Peek();

                                        // The field still holds the empty object made for this
                                        // element, and a string replaces it. For example,
                                        // <a>x</a><a>y</a> gives "x", then a list of "x" and "y".
                                        object currentField = parent[currentElementName];

                                        if (currentField is List<string>)
                                        {
                                            ((List<string>) currentField).Add(textValue);
                                        }
                                        else if (currentField is string)
                                        {
                                            parent[currentElementName] = new List<string>(new[] {(string) currentField, textValue});
                                        }
                                        else
                                        {
                                            parent[currentElementName] = textValue;
                                        }    
                                    }
                                    // Cleared so that later text in the same element is not added
                                    // again.
                                    currentElementName = null;
                                }
                                break;
                        }
                    }
                }

            return root;
        }

        private static void ReadAttributes(XmlReader reader, ClrObject obj)
        {
            while (reader.MoveToNextAttribute()) // Read the attributes.
            {
                obj[reader.Name] = reader.Value;
            }
            // The reader is returned to the element node so that reading continues from the
            // element rather than from its last attribute.
            reader.MoveToElement(); // Moves the reader back to the element node.
        }
	}
}
