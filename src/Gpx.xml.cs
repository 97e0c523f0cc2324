using System.Xml.Serialization;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.topografix.com/GPX/1/1")]
public enum fixType {
    
    none,
    
    [System.Xml.Serialization.XmlEnumAttribute("2d")]
    Item2d,
    
    [System.Xml.Serialization.XmlEnumAttribute("3d")]
    Item3d,
    
    dgps,
    
    pps,
}
