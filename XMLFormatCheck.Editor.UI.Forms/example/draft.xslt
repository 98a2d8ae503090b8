<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <Draft>
      <xsl:for-each select="/MiniEditor/Forms/Form">
        <Form Name="{@Name}">
          <xsl:for-each select=".//Section/*[@Code]">
            <Value Code="{@Code}"><xsl:value-of select="normalize-space(.)" /></Value>
          </xsl:for-each>
        </Form>
      </xsl:for-each>
    </Draft>
  </xsl:template>
</xsl:stylesheet>
