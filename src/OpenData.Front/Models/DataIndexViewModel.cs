/*
 * Carries a list of Container objects to a view; the list stays null until assigned.
 */
using System.Collections.Generic;
using OpenData.Tools.Data;

namespace OpenData.Front.Models
{
    public class DataIndexViewModel
    {
        public List<Container> Containers { get; set; }
    }
}
