#!/usr/bin/env python3
"""Stand-in for Google's free translation endpoint, for machines that cannot reach it.

Serves on 127.0.0.1 at the port given as the only argument. It answers GoogleTranslation's GET
(sl, tl, q) in the same JSON shape, detects the source by script when sl is "auto", and translates
word by word through a small Korean, English and Japanese glossary; unknown words stay as they are.
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

LANGUAGES = ("en", "ko", "ja")
GLOSSARY = [
    ("hello", "안녕하세요", "こんにちは"), ("world", "세계", "世界"), ("thank", "감사합니다", "ありがとう"),
    ("you", "당신", "あなた"), ("good", "좋은", "良い"), ("morning", "아침", "朝"), ("i", "나", "私"),
    ("love", "사랑", "愛"), ("translation", "번역", "翻訳"), ("screen", "화면", "画面"), ("text", "텍스트", "テキスト"),
    ("is", "입니다", "です"), ("this", "이것", "これ"), ("book", "책", "本"), ("cat", "고양이", "猫"),
    ("dog", "개", "犬"), ("water", "물", "水"), ("friend", "친구", "友達"), ("today", "오늘", "今日"),
    ("weather", "날씨", "天気"), ("yes", "네", "はい"), ("no", "아니요", "いいえ"), ("welcome", "환영", "ようこそ"),
    ("again", "다시", "また"), ("name", "이름", "名前"), ("my", "나의", "私の"), ("and", "그리고", "と"),
    ("time", "시간", "時間"), ("new", "새로운", "新しい"), ("window", "창", "窓"),
]


def detect(text):
    if re.search("[\u3040-\u30ff]", text):
        return "ja"
    if re.search("[\uac00-\ud7a3]", text):
        return "ko"
    if re.search("[\u4e00-\u9fff]", text):
        return "zh-CN"
    return "en"


def translate(text, source, target):
    if source not in LANGUAGES or target not in LANGUAGES:
        return text
    table = {row[LANGUAGES.index(source)]: row[LANGUAGES.index(target)] for row in GLOSSARY}
    longest = max(len(key) for key in table)

    def word(match):
        token = match.group(0)
        if token.lower() in table:
            return table[token.lower()]
        # Text without spaces (Japanese) is matched greedily, longest glossary entry first.
        out, i = [], 0
        while i < len(token):
            for size in range(min(longest, len(token) - i), 0, -1):
                if source != "en" and token[i:i + size] in table:
                    out.append(table[token[i:i + size]])
                    i += size
                    break
            else:
                out.append(token[i])
                i += 1
        return "".join(out)

    return re.sub(r"\w+", word, text)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlparse(self.path).query)
        text = query.get("q", [""])[0]
        source = query.get("sl", ["auto"])[0]
        source = detect(text) if source == "auto" else source
        body = json.dumps([[[translate(text, source, query.get("tl", ["ko"])[0]), text]], None, source]).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
