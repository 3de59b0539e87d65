/*
 * Plain data shape with two lists, touch and Tof. Each item pairs a Segment string with a list of
 * strings.
 */
using System.Collections.Generic;

namespace Evritra.ImController.Contracts.SystemManagement.SmartGesture {
    public class SGWhiteList
    {
        public List<Item> TouchWhiteList;

        public List<Item> TofWhiteList;
    }

    public class Item
    {
        public string Segment;

        public List<string> Set;
    }
}
