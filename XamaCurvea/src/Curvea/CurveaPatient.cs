/*
 * Holds one patient's name and birth date, which the printed report shows.
 */
using System;

namespace Curvea.LocalDataStorage
{
    public class CurveaPatient
    {
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public DateTime DateOfBirth { get; set; }
    }
}
