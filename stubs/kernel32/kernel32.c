/*
 * Stand-in for Windows kernel32's GetPrivateProfileString / WritePrivateProfileString
 * (INI files: [section] then key=value lines), built as libkernel32.so so that
 * RinGOch.IniMgr's DllImport("kernel32") works under Mono. Strings arrive as UTF-8 char*.
 * Windows paths (with '\') are read with '/'.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *unix_path(const char *path)
{
	char *p = strdup(path), *c;
	for (c = p; *c; c++)
		if (*c == '\\') *c = '/';
	return p;
}

/* reads the whole file; "" when missing */
static char *read_all(const char *path)
{
	char *p = unix_path(path), *buf;
	FILE *f = fopen(p, "rb");
	long n = 0;
	free(p);
	if (f) {
		fseek(f, 0, SEEK_END);
		n = ftell(f);
		fseek(f, 0, SEEK_SET);
	}
	buf = calloc(n + 1, 1);
	if (f) {
		n = fread(buf, 1, n, f);
		buf[n] = 0;
		fclose(f);
	}
	return buf;
}

static void trim(const char **b, const char **e)
{
	while (*b < *e && (**b == ' ' || **b == '\t')) (*b)++;
	while (*e > *b && ((*e)[-1] == ' ' || (*e)[-1] == '\t' || (*e)[-1] == '\r')) (*e)--;
}

static int same(const char *b, const char *e, const char *s)
{
	return (size_t)(e - b) == strlen(s) && strncasecmp(b, s, e - b) == 0;
}

/*
 * Walks the lines of text. Returns the line of key in section (value[0..1]: its value), or NULL.
 * *section_end: just after the section's last line (NULL when there is no such section).
 */
static const char *find(const char *text, const char *section, const char *key, const char **value, const char **section_end)
{
	const char *line = text, *found = NULL;
	int in = 0;
	*section_end = NULL;
	while (*line) {
		const char *next = strchr(line, '\n');
		const char *b = line, *e;
		next = next ? next + 1 : line + strlen(line);
		e = next;
		if (e > b && e[-1] == '\n') e--;
		trim(&b, &e);
		if (b < e && *b == '[') {
			const char *sb = b + 1, *se = memchr(sb, ']', e - sb);
			if (!se) se = e;
			trim(&sb, &se);
			in = same(sb, se, section);
		} else if (in) {
			const char *eq = memchr(b, '=', e - b);
			*section_end = next;
			if (eq && key && !found) {
				const char *kb = b, *ke = eq, *vb = eq + 1, *ve = e;
				trim(&kb, &ke);
				trim(&vb, &ve);
				if (same(kb, ke, key)) {
					found = line;
					value[0] = vb;
					value[1] = ve;
				}
			}
		}
		if (in && !*section_end) *section_end = next;
		line = next;
	}
	return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
	char *text = read_all(path);
	const char *value[2], *end;
	const char *src = def ? def : "";
	size_t n;
	if (section && key && find(text, section, key, value, &end)) {
		n = value[1] - value[0];
		src = value[0];
	} else {
		n = strlen(src);
	}
	if (size <= 0) { free(text); return 0; }
	if (n > (size_t)size - 1) n = size - 1;
	memcpy(ret, src, n);
	ret[n] = 0;
	free(text);
	return (int)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
	char *text = read_all(path), *p = unix_path(path);
	const char *value[2], *end, *line;
	FILE *f;
	if (!section || !key) { free(text); free(p); return 0; }
	line = find(text, section, key, value, &end);
	f = fopen(p, "wb");
	free(p);
	if (!f) { free(text); return 0; }
	if (line) {
		/* replace (or, val NULL, delete) the key's line */
		const char *next = strchr(line, '\n');
		next = next ? next + 1 : line + strlen(line);
		fwrite(text, 1, line - text, f);
		if (val) fprintf(f, "%s=%s\r\n", key, val);
		fputs(next, f);
	} else if (end) {
		/* append to the end of the section */
		fwrite(text, 1, end - text, f);
		if (end > text && end[-1] != '\n') fputs("\r\n", f);
		if (val) fprintf(f, "%s=%s\r\n", key, val);
		fputs(end, f);
	} else {
		/* new section at the end of the file */
		size_t n = strlen(text);
		fputs(text, f);
		if (n > 0 && text[n - 1] != '\n') fputs("\r\n", f);
		if (val) fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, val);
	}
	fclose(f);
	free(text);
	return 1;
}
