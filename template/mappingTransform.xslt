<?xml version="1.0" encoding="UTF-8"?>
<!-- The mapping for the rules engine: MappingDefinition's attributes and children, without namespaces, under myFields. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <myFields>
      <xsl:apply-templates select="*/*[local-name() = 'MappingDefinition']/@* | */*[local-name() = 'MappingDefinition']/*" />
    </myFields>
  </xsl:template>
  <xsl:template match="*">
    <xsl:element name="{local-name()}">
      <xsl:apply-templates select="@* | node()" />
    </xsl:element>
  </xsl:template>
  <xsl:template match="@*">
    <xsl:attribute name="{local-name()}">
      <xsl:value-of select="." />
    </xsl:attribute>
  </xsl:template>
</xsl:stylesheet>
