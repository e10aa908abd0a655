<?xml version="1.0" encoding="UTF-8"?>
<!-- A mapping file's Mappings and SharePointListURL, rebuilt in the form's namespace without their Batch elements. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/2010-05-20T09:00:00">
  <xsl:template match="/">
    <my:MappingDefinition>
      <xsl:apply-templates select="//*[local-name() = 'Mappings'] | //*[local-name() = 'SharePointListURL']" />
    </my:MappingDefinition>
  </xsl:template>
  <xsl:template match="*">
    <xsl:element name="my:{local-name()}">
      <xsl:apply-templates select="@* | node()" />
    </xsl:element>
  </xsl:template>
  <xsl:template match="@*">
    <xsl:attribute name="my:{local-name()}">
      <xsl:value-of select="." />
    </xsl:attribute>
  </xsl:template>
  <xsl:template match="*[local-name() = 'Batch']" />
</xsl:stylesheet>
