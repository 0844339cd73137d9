/*
 * Gathers, as string constants, the field-link names used by the StUF import settings. They are
 * grouped by the prefix before the first dot (Zender, Ontvanger, Object), plus a few names without
 * a prefix. The Zender and Ontvanger names and DocIdentificatie have the same text as the links
 * that StufImportSettings creates and looks up by literal string, so renaming one here does not
 * change those lookups.
 */
using System;

namespace CEActStuf.Settings
{
    public static class StufFields
    {
        /// <summary>
        /// Lookups through StufImportSettings.GetFieldValue ignore case, so these values also match
        /// a link name that differs only in case.
        /// </summary>
        public const string ZENDERORGANISATIE = "Zender.Organisatie";
        public const string ZENDERAPPLICATIE = "Zender.Applicatie";
        public const string ONTVANGERORGANISATIE = "Ontvanger.Organisatie";
        public const string ONTVANGERAPPLICATIE = "Ontvanger.Applicatie";
        public const string ONTVANGERADMINISTRATIE = "Ontvanger.Administratie";
        public const string DOCIDENTIFICATIE = "DocIdentificatie";
        public const string ZAAKIDENTIFICATIE = "ZaakIdentificatie";
        public const string OBJECTDCTOMSCHRIJVING = "Object.Dct.Omschrijving";
        public const string OBJECTDCTCATEGORIE = "Object.Dct.Categorie";
        public const string OBJECTBESCHRIJVING = "Object.Beschrijving";
        public const string OBJECTTTITEL = "Object.Titel";
        public const string OBJECTTAAL = "Object.Taal";
        public const string OBJECTVERSIE = "Object.Versie";
        public const string OBJECTSTATUS = "Object.Status";
        public const string OBJECTAUTEUR = "Object.Auteur";
        public const string OBJECTVERTROUWELIJKAANDUIDING = "Object.VertrouwelijkAanduiding";
        public const string OBJECTVERZENDDATUM = "Object.VerzendDatum";
        public const string OBJECTCREATIEDATUM = "Object.CreatieDatum";
        public const string OBJECTONTVANGSTDATUM = "Object.OntvangstDatum";
        public const string OBJECTFORMAAT = "Object.Formaat";
        public const string FILENAME = "FileName";
    }
}
