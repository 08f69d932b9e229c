<?xml version="1.0" encoding="UTF-8"?>
<!-- MARCXML to MARC mnemonic text (.mrk), which MMaker reads: leader 09 is set to 'a', as MARCXML is Unicode. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:marc="http://www.loc.gov/MARC21/slim">
	<xsl:output method="text" encoding="UTF-8"/>
	<xsl:template match="/">
		<xsl:for-each select="//marc:record">
			<xsl:value-of select="concat('=LDR  ', translate(concat(substring(marc:leader, 1, 9), 'a', substring(marc:leader, 11)), ' ', '\'), '&#10;')"/>
			<xsl:for-each select="marc:controlfield">
				<xsl:variable name="s">
					<xsl:call-template name="esc">
						<xsl:with-param name="s" select="."/>
						<xsl:with-param name="control" select="true()"/>
					</xsl:call-template>
				</xsl:variable>
				<xsl:value-of select="concat('=', @tag, '  ', translate($s, ' ', '\'), '&#10;')"/>
			</xsl:for-each>
			<xsl:for-each select="marc:datafield">
				<xsl:value-of select="concat('=', @tag, '  ', translate(concat(@ind1, @ind2), ' ', '\'))"/>
				<xsl:for-each select="marc:subfield">
					<xsl:value-of select="concat('$', @code)"/>
					<xsl:call-template name="esc">
						<xsl:with-param name="s" select="."/>
					</xsl:call-template>
				</xsl:for-each>
				<xsl:text>&#10;</xsl:text>
			</xsl:for-each>
			<xsl:text>&#10;</xsl:text>
		</xsl:for-each>
	</xsl:template>
	<xsl:template name="esc">
		<xsl:param name="s"/>
		<xsl:param name="control" select="false()"/>
		<xsl:variable name="c" select="substring($s, 1, 1)"/>
		<xsl:choose>
			<xsl:when test="translate($s, '${}\', '') = $s">
				<xsl:value-of select="$s"/>
			</xsl:when>
			<xsl:otherwise>
				<xsl:choose>
					<xsl:when test="$c = '$'">{dollar}</xsl:when>
					<xsl:when test="$c = '{'">{lcub}</xsl:when>
					<xsl:when test="$c = '}'">{rcub}</xsl:when>
					<xsl:when test="$c = '\' and $control">{bsol}</xsl:when>
					<xsl:otherwise>
						<xsl:value-of select="$c"/>
					</xsl:otherwise>
				</xsl:choose>
				<xsl:call-template name="esc">
					<xsl:with-param name="s" select="substring($s, 2)"/>
					<xsl:with-param name="control" select="$control"/>
				</xsl:call-template>
			</xsl:otherwise>
		</xsl:choose>
	</xsl:template>
</xsl:stylesheet>
